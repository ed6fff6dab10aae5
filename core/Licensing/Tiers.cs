namespace SecManager.Core.Licensing;

public sealed record Tier(string Id, string Name, string Price, string Audience, string[] Features, string[] NotIncluded);
public sealed record PriceRow(string Seats, string Price);

/// <summary>Die Lizenzstufen und Preise.</summary>
public static class Tiers
{
    public static Tier Free => throw new NotImplementedException("Licensing");
    public static Tier Pro => throw new NotImplementedException("Licensing");
    public static Tier Business => throw new NotImplementedException("Licensing");
    public static IReadOnlyList<PriceRow> BusinessPrices => throw new NotImplementedException("Licensing");
}
