using CommunityToolkit.Mvvm.ComponentModel;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Darstellung eines Geräts in der Treiberliste.
///
/// Datum, Version und Hersteller des Treibers sind Zeichenketten, die Windows
/// selbst liefert. Zur Darstellung werden sie nirgends nachgebildet; fehlt ein
/// Eintrag, wird ein Platzhalter angezeigt.
/// </summary>
public sealed partial class DriverItemViewModel : ObservableObject
{
    /// <param name="entry">Gerät, Treiber und Ermittlung aus dem Katalog.</param>
    /// <param name="finding">
    /// Ergebnis der letzten Prüfung, falls es schon eins gibt.
    /// </param>
    public DriverItemViewModel(DriverEntry entry, ScanFinding? finding = null)
    {
        // Checked first because Device is built from entry.Device on the next lines.
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
        Finding = finding;
        Device = new DeviceItemViewModel(entry.Device);
    }

    /// <summary>Ergebnis der Prüfung; <c>null</c>, bevor eine Prüfung gelaufen ist.</summary>
    public ScanFinding? Finding { get; }

    /// <summary>
    /// A null Finding means no scan has run yet, so the row shows "Nicht gescannt" and stays
    /// neutral in colour.
    /// </summary>
    public string ScanStatus => Finding is null ? "Nicht gescannt" : ScanStatusText.Label(Finding.Status);
    public string ScanKind => Finding is null ? "Neutral" : ScanStatusText.Kind(Finding.Status);
    public string ScanExplanation => Finding?.Explanation ?? "Starte den Treiberscan, um den Status zu ermitteln.";

    /// <summary>
    /// This shows only the version. Date and source go into OfferedSource.
    /// </summary>
    public string Offered => Finding?.Candidate is { } c ? ScanStatusText.OfferVersion(c) : "–";

    /// <summary>
    /// Empty without a candidate. The date is prefixed with " · " only when FormatDate yields one;
    /// otherwise only the source is shown.
    /// </summary>
    public string OfferedSource
        => Finding?.Candidate is not { } c
            ? ""
            : DeviceItemViewModel.FormatDate(c.DriverDate) is { } date
                ? date + " · " + c.Source
                : c.Source;

    /// <summary>
    /// WatchGlyph and WatchToolTip are computed from IsWatched. Without these notifications, the
    /// icon and tooltip would not update when the flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WatchGlyph), nameof(WatchToolTip))]
    public partial bool IsWatched { get; set; }

    public string WatchGlyph => IsWatched ? "\uE735" : "\uE734";
    public string WatchToolTip => IsWatched ? "Beobachtet – klicken, um nicht mehr zu beobachten" : "Gerät beobachten (Watchlist)";

    public DriverEntry Entry { get; }
    public DeviceItemViewModel Device { get; }

    public string Name => Device.Name;
    public string ClassName => Device.ClassName;
    public string StatusKind => Device.StatusKind;
    public string StatusText => Device.StatusText;

    /// <summary>Hersteller laut Treiber.</summary>
    public string Provider => Entry.Driver?.Provider ?? (Entry.Driver is null ? "–" : "Nicht verfügbar");

    /// <summary>Treiberversion, so wie Windows sie meldet.</summary>
    public string Version => Entry.Driver?.Version ?? (Entry.Driver is null ? "Kein Treiber" : "Nicht verfügbar");

    /// <summary>Datum des Treibers, so wie Windows es liefert.</summary>
    public string Date => DeviceItemViewModel.FormatDate(Entry.Driver?.DriverDate) ?? "–";

    public string InfName => Entry.Driver?.InfName ?? "–";

    public string SignatureShort => DriverSignatureText.Short(Entry.Driver);
    public string SignatureLong => DriverSignatureText.Long(Entry.Driver);

    public bool Matches(string search)
    {
        // An empty or whitespace search matches every row.
        if (string.IsNullOrWhiteSpace(search)) return true;
        // Trimmed so stray surrounding spaces do not stop a match.
        var term = search.Trim();

        // Rows without a driver can only match through the device fields.
        return Device.Matches(term)
            || Contains(Entry.Driver?.Provider, term)
            || Contains(Entry.Driver?.InfName, term)
            || Contains(Entry.Driver?.OriginalInfName, term)
            || Contains(Entry.Driver?.Version, term)
            || Contains(Entry.Driver?.SignerName, term);
    }

    /// <summary>
    /// Case is ignored under the current culture. A missing value never matches.
    /// </summary>
    private static bool Contains(string? value, string term)
        => value is not null && value.Contains(term, StringComparison.CurrentCultureIgnoreCase);
}
