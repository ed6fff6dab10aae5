namespace SecManager.Core.Ai;

/// <summary>Einstellungen des KI-Assistenten (standardmäßig aus).</summary>
public sealed class AiSettings
{
    public bool Enabled { get; set; }
    /// <summary>"None", "Cloud" oder "Ollama".</summary>
    public string Provider { get; set; } = "None";
    public string Model { get; set; } = "";
    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public int AutonomyUserPc { get; set; }
    public int AutonomyAdminPc { get; set; }
    /// <summary>"never" oder "warn_and_decide".</summary>
    public string ProcessTermination { get; set; } = "warn_and_decide";
    public double MinConfidence { get; set; } = 0.7;
    public int MaxActionsPer15Min { get; set; } = 3;
    public int MaxCloudCallsPerHour { get; set; } = 6;
    public decimal MonthlyBudgetEur { get; set; } = 10;
    public decimal InputPricePerMTokEur { get; set; }
    public decimal OutputPricePerMTokEur { get; set; }
    public int RetentionDays { get; set; } = 90;
    public bool KillSwitch { get; set; }

    public AiSettings Clone() => throw new NotImplementedException("Ai");
    public static string DescribeChanges(AiSettings before, AiSettings after) => throw new NotImplementedException("Ai");
}

public static class AiSettingsValidator
{
    public static IReadOnlyList<string> Validate(AiSettings settings) => throw new NotImplementedException("Ai");
}

public enum DeviceRole { UserPc, AdminPc }

public static class RoleStore
{
    public static DeviceRole Read() => throw new NotImplementedException("Ai");
}

public static class AiPolicy
{
    public static int EffectiveLevel(AiSettings settings, DeviceRole role) => throw new NotImplementedException("Ai");
}
