using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Zeitraum-Auswahl für den Verlauf; <see cref="Days"/> null heißt: alle.</summary>
public sealed record HistoryPeriod(int? Days, string Label)
{
    /// <summary>Anzeigename = Bezeichnung (praesentable für die Auswahlkomboboxen).</summary>
    public override string ToString() => Label;
}

/// <summary>Kategorie-Filter für den Verlauf; <see cref="Categories"/> ist die Menge der erlaubten Einträge.</summary>
public sealed record HistoryFilter(string Key, string Label, IReadOnlySet<HistoryCategory> Categories)
{
    /// <summary>Anzeigename = Bezeichnung (praesentable für die Auswahlkomboboxen).</summary>
    public override string ToString() => Label;
}
