namespace TreiberPilot.UI.ViewModels;

/// <summary>What the report is about — the questions the product actually answers.</summary>
public sealed record DiagnosticSection(string Key, string Label)
{
    /// <summary>
    /// Returns the label, so controls that display items through ToString show it.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>How far back a report reaches, in days.</summary>
public sealed record DiagnosticPeriod(int Days, string Label)
{
    public override string ToString() => Label;
}
