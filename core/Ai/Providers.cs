namespace SecManager.Core.Ai;

public sealed record AiResult(AiOutcome Outcome, string? Text, string? Error, int InputTokens, int OutputTokens);

/// <summary>KI-Anbieter; meldet Fehler im Ergebnis, statt zu werfen.</summary>
public interface IAiProvider
{
    Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct);
}

public sealed class ClaudeProvider(Func<string?> apiKey, string model) : IAiProvider
{
    public Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct) => throw new NotImplementedException("Ai");
}

public sealed class OllamaProvider(string baseUrl, string model) : IAiProvider
{
    public Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct) => throw new NotImplementedException("Ai");
}

public sealed record ParseResult(bool Ok, AiFinding? Finding, IReadOnlyList<string> Errors);

public static class FindingSchema
{
    public static ParseResult Parse(string json, ISet<string> allowedEvidenceIds) => throw new NotImplementedException("Ai");
}

public static class PolicyEngine
{
    public static double Score(AiFinding finding) => throw new NotImplementedException("Ai");
}
