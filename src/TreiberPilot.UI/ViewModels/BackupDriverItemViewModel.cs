using CommunityToolkit.Mvvm.ComponentModel;
using TreiberPilot.Core.Models;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Eine Treiber-Zeile der Sichern-Seite: ein Treiber-Paket plus — bei gruppierter
/// Ansicht — die zugehörigen Geräte.
/// </summary>
public sealed partial class BackupDriverItemViewModel : ObservableObject
{
    /// <summary>
    /// The row shows only the first entry's driver data; further entries count only towards
    /// OtherDevices, e.g. four entries give "auch für 3 weitere Geräte".
    /// </summary>
    public BackupDriverItemViewModel(IReadOnlyList<DriverEntry> entries)
    {
        // Every getter reads Entries[0], so an empty list is rejected here instead of failing
        // later on display.
        ArgumentOutOfRangeException.ThrowIfZero(entries.Count);
        Entries = entries;
    }

    /// <summary>Die in diesem Paket zusammengefassten Geräte — mindestens eines.</summary>
    public IReadOnlyList<DriverEntry> Entries { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>Gerätename: das erste Gerät der Zeile.</summary>
    public string Name => Entries[0].Device.DeviceName;

    /// <summary>Verweis auf weitere Geräte — Meldung, <c>null</c> bei genau einem.</summary>
    public string? OtherDevices => Entries.Count switch
    {
        1 => null,
        2 => $"auch für „{Entries[1].Device.DeviceName}“",
        _ => $"auch für {Entries.Count - 1} weitere Geräte"
    };

    /// <summary>Anbieter — „Unbekannter Anbieter“ ohne erfasste Treiberdaten.</summary>
    public string Provider => Entries[0].Driver?.Provider ?? "Unbekannter Anbieter";

    /// <summary>Version — „–“ ohne erfasste Treiberdaten.</summary>
    public string Version => Entries[0].Driver?.Version ?? "–";

    /// <summary>
    /// Veröffentlichter Treibername — mit originalem Namen, falls vorhanden;
    /// leer ohne erfasste Treiberdaten.
    /// </summary>
    public string InfText
    {
        get
        {
            string? original = Entries[0].Driver?.OriginalInfName;
            // A non-null original name implies driver data exists, so the second branch can assert
            // Driver as non-null.
            return original is null
                ? Entries[0].Driver?.InfName ?? ""
                : $"{Entries[0].Driver!.InfName} ({original})";
        }
    }

    /// <summary>Treiberdatum — „–“ ohne erfasstes Datum.</summary>
    public string DateText =>
        Entries[0].Driver?.DriverDate
            is { } date
            ? date.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
            : "–";
}
