/*
 * Maps driver scan and source states to German labels, styling kinds and a sort rank, and formats
 * catalog offers by version and date. The kind strings ("Ok", "Update", "Problem", "Check",
 * "Neutral") are the same small set for both scan and source states. Offer and OfferVersion share
 * the version rule, and Offer adds the date through the list's shared date formatter.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Deutsche Texte zum Ergebnis der Treiberprüfung.
/// </summary>
public static class ScanStatusText
{
    /// <summary>
    /// Any status not listed here, including Unknown, gets "Unbekannt".
    /// </summary>
    public static string Label(DriverStatus status) => status switch
    {
        DriverStatus.Current => "Aktuell",
        DriverStatus.UpdateAvailable => "Update verfügbar",
        DriverStatus.Missing => "Treiber fehlt",
        DriverStatus.Error => "Fehler",
        DriverStatus.Incompatible => "Angebot passt nicht",
        DriverStatus.VerificationRequired => "Prüfung erforderlich",
        _ => "Unbekannt",
    };

    /// <summary>Art des Status für die Farbgebung.</summary>
    public static string Kind(DriverStatus status) => status switch
    {
        DriverStatus.Current => "Ok",
        DriverStatus.UpdateAvailable => "Update",
        DriverStatus.Missing or DriverStatus.Error => "Problem",
        DriverStatus.Incompatible or DriverStatus.VerificationRequired => "Check",
        _ => "Neutral",
    };

    /// <summary>
    /// Reihenfolge für die Sortierung: was Aufmerksamkeit braucht, kommt zuerst.
    /// </summary>
    public static int Severity(DriverStatus status) => status switch
    {
        DriverStatus.Missing => 0,
        DriverStatus.Error => 1,
        DriverStatus.UpdateAvailable => 2,
        DriverStatus.VerificationRequired => 3,
        DriverStatus.Incompatible => 4,
        DriverStatus.Unknown => 5,
        _ => 6,
    };

    /// <summary>Angebot in Kurzform: Version und Datum aus dem Katalog.</summary>
    public static string Offer(DriverCandidate? candidate)
    {
        // OfferVersion throws on null, so the null case is answered here with the list's dash.
        if (candidate is null) return "–";
        var version = OfferVersion(candidate);
        // The date is appended only when FormatDate returns text. For example, version "1.2" with
        // a date gives "1.2 · date", and without one gives just "1.2".
        return DeviceItemViewModel.FormatDate(candidate.DriverDate) is { } date
            ? version + " · " + date
            : version;
    }

    public static string OfferVersion(DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // VendorVersion wins when present. Otherwise an empty Version gives "Version unbekannt";
        // for example, null and "" yield that fallback.
        return candidate.VendorVersion ?? (candidate.Version.Length > 0 ? candidate.Version : "Version unbekannt");
    }

    /// <summary>
    /// Failed and any unlisted state fall through to "Fehler".
    /// </summary>
    public static string SourceLabel(DriverSourceState state) => state switch
    {
        DriverSourceState.Searched => "Abgefragt",
        DriverSourceState.NotApplicable => "Nicht zuständig",
        DriverSourceState.Disabled => "Aus",
        DriverSourceState.Unavailable => "Nicht verfügbar",
        DriverSourceState.TimedOut => "Zeitüberschreitung",
        _ => "Fehler",
    };

    /// <summary>
    /// NotApplicable and Disabled land on "Neutral" through the default arm.
    /// </summary>
    public static string SourceKind(DriverSourceState state) => state switch
    {
        DriverSourceState.Searched => "Ok",
        DriverSourceState.Failed or DriverSourceState.TimedOut => "Problem",
        DriverSourceState.Unavailable => "Check",
        _ => "Neutral",
    };
}
