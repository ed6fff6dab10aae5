/*
 * Adapts one compliance check result for grid binding, exposing its definition fields and a status
 * label. Enabled reads and writes the shared policy's DisabledChecks list, saving the policy and
 * calling the supplied callback after each change.
 */
using SecManager.Core.Compliance;

namespace SecManager.App.Views;

public sealed class CheckRow
{
    private readonly CheckResult _result;
    private readonly Action _changed;

    public CheckRow(CheckResult r, Action changed)
    {
        _result = r;
        _changed = changed;
    }

    public string Id => _result.Def.Id;
    public string Title => _result.Def.Title;
    public string Category => _result.Def.Category;
    public string Detail => _result.Detail;
    public string Remedy => _result.Status == CheckStatus.Fail ? _result.Def.Remedy : "";

    public string StatusText => _result.Status switch
    {
        CheckStatus.Pass => "✓ Erfüllt",
        CheckStatus.Fail => "✗ Nicht erfüllt",
        CheckStatus.Unknown => "? Unbekannt",
        _ => _result.Detail.StartsWith("Noch nicht") ? "– Offen" : "– Übersprungen",
    };

    public bool Enabled
    {
        get => !Services.Policy.DisabledChecks.Contains(_result.Def.Id);
        set
        {
            // When the policy is centrally managed, the setter changes nothing. Otherwise an id is
            // added only if absent, so the list holds no duplicates.
            if (Services.PolicyManaged) return;
            if (value) Services.Policy.DisabledChecks.Remove(_result.Def.Id);
            else if (!Services.Policy.DisabledChecks.Contains(_result.Def.Id)) Services.Policy.DisabledChecks.Add(_result.Def.Id);
            Services.SavePolicy();
            _changed();
        }
    }
}
