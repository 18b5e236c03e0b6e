using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Anzeigenahes Modell für die Quellen-Statusseite.
/// </summary>
public sealed record SourceItemViewModel(
    string Name,
    string StateLabel,
    string ScanKind,
    string Message,
    string DataTransfer);

/// <summary>
/// Display entry for a manufacturer support link, shown with a note.
/// </summary>
public sealed record ManufacturerLinkViewModel(string Name, Uri SupportUri, string Note);

/// <summary>
/// Zentrale Anzeigetexte für das Ergebnis einer Treiberinstallation. Trennt bestätigtes
/// Ergebnis sauber von einem abgebrochenen Vorgang, statt pauschal Fehler zu melden.
/// </summary>
public static class InstallResultText
{
    /// <summary>Kurzform für die Ergebniskarte (Ok/Check/Neutral/Problem).</summary>
    public static string Kind(OperationOutcome outcome) => outcome switch
    {
        OperationOutcome.Succeeded => "Ok",
        OperationOutcome.Unknown => "Check",
        OperationOutcome.Cancelled => "Neutral",
        _ => "Problem",
    };

    /// <summary>
    /// Keep the cases in step with Kind, so the label and the card category agree. Cancelled gets
    /// its own neutral label, and any outcome not listed here falls through to the failure text.
    /// </summary>
    public static string Label(OperationOutcome outcome) => outcome switch
    {
        OperationOutcome.Succeeded => "Installiert",
        OperationOutcome.Unknown => "Mit Hinweis",
        OperationOutcome.Cancelled => "Abgebrochen",
        _ => "Fehlgeschlagen",
    };
}
