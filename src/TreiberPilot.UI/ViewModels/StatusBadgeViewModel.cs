/*
 * Turns package checks and scan history entries into the display text and badge kinds the UI
 * shows. Both wrappers compute every property from the wrapped model each time it is read, and
 * they share the badge kinds Ok, Check, Problem and Neutral.
 */
using System.Globalization;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

// ── StatusBadge ──────────────────────────────────────────────────────────────

/// <summary>Anzeigezustand für die Badge-Darstellung.</summary>
public sealed record StatusBadgeViewModel(string ScanKind, string Label);

/// <summary>Anzeigemodell für eine einzelne Paketprüfung in der Tabelle.</summary>
public sealed record PackageCheckItemViewModel(PackageCheck Check)
{
    public string Name => Check.Name;
    public string Details => Check.Details;

    /// <summary>
    /// Any state not listed, such as a skipped check, falls to Neutral.
    /// </summary>
    public string ScanKind => Check.State switch
    {
        PackageCheckState.Passed => "Ok",
        PackageCheckState.Warning => "Check",
        PackageCheckState.Failed => "Problem",
        _ => "Neutral",
    };

    public string StateLabel => Check.State switch
    {
        PackageCheckState.Passed  => "Bestanden",
        PackageCheckState.Warning => "Hinweis",
        PackageCheckState.Failed  => "Nicht bestanden",
        _                         => "Entfällt",
    };
}

/// <summary>Anzeigemodell für einen früheren Durchlauf auf der Überblick-Seite.</summary>
public sealed record ScanHistoryItemViewModel(ScanHistoryEntry Entry)
{
    /// <summary>
    /// Converts the stored time to local time first, then uses the current culture's short date and
    /// time pattern.
    /// </summary>
    public string DateText => Entry.ScanDate.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Every outcome not listed here shows as failed.
    /// </summary>
    public string OutcomeText => Entry.Outcome switch
    {
        OperationOutcome.Succeeded => "Abgeschlossen",
        OperationOutcome.PartiallySucceeded => "Eingeschränkt",
        OperationOutcome.Cancelled => "Abgebrochen",
        _ => "Fehlgeschlagen",
    };

    /// <summary>
    /// A cancelled run gets a neutral badge rather than a problem badge.
    /// </summary>
    public string ScanKind => Entry.Outcome switch
    {
        OperationOutcome.Succeeded => "Ok",
        OperationOutcome.PartiallySucceeded => "Check",
        OperationOutcome.Cancelled => "Neutral",
        _ => "Problem",
    };

    /// <summary>
    /// Only completed runs get counts. For example, 2 missing and 1 error show as "3 Probleme".
    /// Other runs show the message, or an empty string when there is none.
    /// </summary>
    public string Summary => Entry.Outcome is OperationOutcome.Succeeded or OperationOutcome.PartiallySucceeded
        ? string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"{Entry.DevicesScanned} Geräte · {Entry.UpdatesFound} Empfehlungen · " +
            $"{Entry.CurrentFound} aktuell · {Entry.MissingFound + Entry.ErrorsFound} Probleme · " +
            $"{Entry.VerificationFound + Entry.UnknownFound + Entry.IncompatibleFound} unklar")
        : Entry.Message ?? "";

    /// <summary>
    /// Rounds to one decimal with the culture's separator, so 12.34 seconds shows as "12,3 s" under
    /// German settings.
    /// </summary>
    public string DurationText => string.Create(System.Globalization.CultureInfo.CurrentCulture,
        $"{Entry.Duration.TotalSeconds:0.0} s");
}
