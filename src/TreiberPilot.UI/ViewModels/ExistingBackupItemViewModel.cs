using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Ein bereits vorhandenes Sicherungspaket auf der Sichern-Seite: anzeigen,
/// prüfen, öffnen.
/// </summary>
public sealed partial class ExistingBackupItemViewModel : ObservableObject
{
    private readonly IDriverBackupService _backup;
    private readonly IDialogService _dialogs;

    public ExistingBackupItemViewModel(
        DriverBackupEntry entry,
        IDriverBackupService backup,
        IDialogService dialogs)
    {
        Entry = entry;
        _backup = backup;
        _dialogs = dialogs;
    }

    /// <summary>Ordner samt Manifest.</summary>
    public DriverBackupEntry Entry { get; }

    /// <summary>Gerätename der Anzeige.</summary>
    public string Name => Entry.Manifest.DeviceName;

    /// <summary>Anbieter, Version und veröffentlichter Treibername.</summary>
    public string DriverText =>
        $"{Entry.Manifest.Provider ?? "Unbekannter Anbieter"} · Version {Entry.Manifest.Version ?? "–"} · {Entry.Manifest.PublishedInfName}";

    /// <summary>
    /// Datum der Sicherung, Anzahl der Dateien und Gesamtgröße des Pakets.
    /// </summary>
    public string DateText =>
        $"Gesichert am {Entry.Manifest.CreatedAt.ToLocalTime():g} · " +
        $"{Entry.Manifest.Files.Count} Dateien · {FormatSize(Entry.Manifest.Files.Sum(f => f.Size))}";

    /// <summary>
    /// Ergebnis der letzten Prüfung als Anzeigeklasse; <c>null</c> vor der ersten Prüfung.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerification))]
    public partial StatusBadgeViewModel? VerificationBadge { get; set; }

    /// <summary>Ob eine Prüfung vorliegt.</summary>
    public bool HasVerification => VerificationBadge is not null;

    /// <summary>Die einzelnen Prüfschritte der letzten Prüfung.</summary>
    public ObservableCollection<PackageCheckItemViewModel> Checks { get; } = [];

    /// <summary>Ob gerade eine Prüfung läuft.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    public partial bool IsVerifying { get; set; }

    /// <summary>
    /// Disabled while IsVerifying is true. IsVerifying re-queries this command, so a second click
    /// cannot start a parallel check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        IsVerifying = true;
        try
        {
            // With no cancellation token, a started check cannot be aborted.
            var result = await _backup.VerifyAsync(Entry.Folder, CancellationToken.None);
            // Cleared only once a new result exists, so if VerifyAsync throws, the previous checks
            // and badge stay shown.
            Checks.Clear();
            foreach (var check in result.Checks)
                Checks.Add(new PackageCheckItemViewModel(check));

            // Damage outranks hints. Only an intact package with at least one Warning check gets
            // "Unversehrt, mit Hinweis".
            VerificationBadge = !result.IsIntact
                ? new StatusBadgeViewModel("Problem", "Beschädigt")
                : result.Checks.Any(c => c.State == PackageCheckState.Warning)
                    ? new StatusBadgeViewModel("Check", "Unversehrt, mit Hinweis")
                    : new StatusBadgeViewModel("Ok", "Unversehrt");
        }
        finally
        {
            // Also runs on failure, so the command becomes usable again.
            IsVerifying = false;
        }
    }

    private bool CanVerify() => !IsVerifying;

    [RelayCommand]
    private void OpenFolder() => _dialogs.OpenFolder(Entry.Folder);

    /// <summary>
    /// Below 1 MiB it shows whole KB and never less than 1, so 300 bytes give "1 KB". Otherwise it
    /// shows one decimal in the current culture, so 1,572,864 bytes give "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024L * 1024)
            return $"{Math.Max(1, bytes / 1024)} KB";
        return $"{bytes / (1024.0 * 1024.0):0.0} MB";
    }
}
