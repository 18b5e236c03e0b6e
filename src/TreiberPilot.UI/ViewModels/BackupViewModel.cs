/*
 * Backs up third-party driver packages and lists the backups already in the chosen target folder.
 * On navigation it adopts the saved folder once, then loads the driver inventory. It keeps only
 * the entries the backup service accepts and groups them into one item per INF name. A backup run
 * asks for confirmation first, then calls the backup service with a progress reporter and its own
 * cancellation source. It then shows the per-item results and reloads the existing backups.
 * IsLoading and IsBackingUp drive the CanExecute state of the commands, so loading and a running
 * backup block the actions that would conflict with them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Sichert Drittanbieter-Treiberpakete.
/// </summary>
public sealed partial class BackupViewModel : PageViewModel
{
    private readonly IDriverInventoryService _drivers;
    private readonly IDriverBackupService _backup;
    private readonly ISettingsService _settings;
    private readonly IAppPaths _paths;
    private readonly IDialogService _dialogs;
    private readonly ILogger<BackupViewModel> _logger;
    /// <summary>
    /// Exists only while a backup runs: RunAsync creates it, and its finally block disposes it and
    /// sets it back to null, so Cancel does nothing when no run is active.
    /// </summary>
    private CancellationTokenSource? _backupCts;
    /// <summary>
    /// Set after the first navigation so that the saved folder from settings is taken over only
    /// once per view model instance.
    /// </summary>
    private bool _visited;

    /// <summary>Die ehrliche Begrenzung – im Interface sichtbar.</summary>
    public string LimitationText =>
        "Eine Treibersicherung ist kein vollständiges Systemabbild: Gerätespezifische Einstellungen und Zusatzprogramme des Herstellers sind nicht enthalten. Windows-Bordtreiber bringt Windows selbst mit – sie werden nicht gesichert.";

    /// <summary>
    /// Rebuilt on every load, with one item per INF name.
    /// </summary>
    public ObservableCollection<BackupDriverItemViewModel> Drivers { get; } = new();

    /// <summary>
    /// Cleared at the start of each confirmed run and filled by ShowResult.
    /// </summary>
    public ObservableCollection<BackupResultItemViewModel> Results { get; } = new();

    /// <summary>
    /// Always reflects TargetDirectory and is rebuilt by LoadExistingAsync whenever the folder
    /// changes or a run ends.
    /// </summary>
    public ObservableCollection<ExistingBackupItemViewModel> ExistingBackups { get; } = new();

    public BackupViewModel(
        IDriverInventoryService drivers,
        IDriverBackupService backup,
        ISettingsService settings,
        IAppPaths paths,
        IDialogService dialogs,
        ILogger<BackupViewModel> logger)
    {
        _drivers = drivers;
        _backup = backup;
        _settings = settings;
        _paths = paths;
        _dialogs = dialogs;
        _logger = logger;

        // The default folder applies until the first navigation, which may replace it with a saved
        // custom folder.
        TargetDirectory = paths.BackupsDirectory;
    }

    public override string Title => "Backup";

    /// <summary>
    /// While a load is running, the backup and refresh commands are disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackupAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool isLoading;

    /// <summary>
    /// Disables nearly every command during a run and enables Cancel, whose CanExecute is this same
    /// property.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackupAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseTargetCommand))]
    [NotifyCanExecuteChangedFor(nameof(UseDefaultTargetCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool isBackingUp;

    /// <summary>Technischer Fehler beim Einlesen der Treiber (Problem-Meldung).</summary>
    [ObservableProperty]
    private string? errorMessage;

    /// <summary>Zielordner der Sicherung; standardmäßig das AppData-Verzeichnis.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDefaultTarget))]
    private string targetDirectory = "";

    /// <summary>
    /// Compares case-insensitively, so the default path written in different letter case still
    /// counts as the default target.
    /// </summary>
    public bool IsDefaultTarget =>
        string.Equals(TargetDirectory, _paths.BackupsDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>Gibt es überhaupt sicherbare Treiber – sonst bleibt die Auswahl leer.</summary>
    [ObservableProperty]
    private bool hasDrivers;

    /// <summary>Neutraler Hinweis, was gesichert werden kann. Problem-Meldungen verwenden ErrorMessage.</summary>
    [ObservableProperty]
    private string driversSummary = "";

    // --- Ablauf ---------------------------------------------------------------

    /// <summary>Fortschritt der Sicherung (0–100).</summary>
    [ObservableProperty]
    private double progressValue;

    [ObservableProperty]
    private string progressText = "";

    /// <summary>
    /// HasResult follows this value: it is null before a run and set after success, cancellation or
    /// failure.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string? resultText;

    [ObservableProperty]
    private StatusBadgeViewModel resultBadge = new("Neutral", "");

    public bool HasResult => ResultText is not null;

    // --- Vorhandene Sicherungen -----------------------------------------------

    [ObservableProperty]
    private bool hasExistingBackups;

    public string NoBackupsText =>
        "In diesem Ordner liegen noch keine TreiberPilot-Sicherungen.";

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Gemerkter Zielordner aus den Einstellungen.
        var settings = await _settings.LoadAsync(cancellationToken);
        // The saved folder is adopted only on the first visit with no backup running. This way,
        // coming back to the page keeps a folder chosen during this session.
        if (!IsBackingUp && !string.IsNullOrWhiteSpace(settings.CustomBackupDirectory) && !_visited)
        {
            TargetDirectory = settings.CustomBackupDirectory;
        }
        // Set outside the condition, so later visits skip the saved folder even if the first visit
        // found none.
        _visited = true;

        // Without a refresh, the inventory comes from GetOrRefreshAsync instead of a forced
        // rescan.
        await LoadAsync(refresh: false, cancellationToken);
    }

    /// <summary>
    /// Runs with CancellationToken.None and forces a new inventory scan.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync(refresh: true, CancellationToken.None);

    private bool CanRefresh() => !IsLoading && !IsBackingUp;

    /// <summary>
    /// Treiberinventar einlesen und Backups im Zielordner suchen. Fehler werden als Problem-Meldung
    /// angezeigt; Windows-Bordtreiber sind nicht sicherbar.
    /// </summary>
    private async Task LoadAsync(bool refresh, CancellationToken cancellationToken)
    {
        IsLoading = true;
        // Clears the previous error so that a successful reload hides the old message.
        ErrorMessage = null;
        try
        {
            var inventory = refresh
                ? await _drivers.RefreshAsync(cancellationToken)
                : await _drivers.GetOrRefreshAsync(cancellationToken);

            // Only entries for which GetUnavailableReason returns null are kept, and they are
            // grouped by INF name ignoring case. For example, two devices on oem12.inf and
            // OEM12.INF become one item holding both entries. The null-forgiving Driver access
            // relies on accepted entries having a driver.
            var items = inventory.Entries
                .Where(e => _backup.GetUnavailableReason(e) is null)
                .GroupBy(e => e.Driver!.InfName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new BackupDriverItemViewModel(g.ToList()))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Drivers.Clear();
            foreach (var item in items)
            {
                // Fires on any property change of the item, including selection, so the
                // Backup-selected button re-evaluates when a checkbox changes.
                item.PropertyChanged += (_, _) => BackupSelectedCommand.NotifyCanExecuteChanged();
                Drivers.Add(item);
            }

            HasDrivers = Drivers.Count > 0;
            // Counts rejected entries per device, not per package. So the text can read, for
            // example, "5 … Treiberpakete" next to "40 Geräte".
            var bordtreiber = inventory.Entries.Count(e => e.Driver is not null && _backup.GetUnavailableReason(e) is not null);
            DriversSummary = HasDrivers
                ? $"{Drivers.Count} Drittanbieter-Treiberpakete können gesichert werden. {bordtreiber} Geräte nutzen Windows-Bordtreiber – sie brauchen keine Sicherung."
                : "Auf diesem PC sind keine Drittanbieter-Treiber installiert – es gibt nichts zu sichern.";

            // Loaded inside the try, so errors other than I/O or access errors from it end up in
            // the general catch below.
            await LoadExistingAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller; the finally block still resets IsLoading.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Treiber für die Sicherung konnten nicht ermittelt werden.");
            ErrorMessage = "Die installierten Treiber konnten nicht ermittelt werden. Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the backups in the current TargetDirectory. An unreadable folder yields an empty list
    /// and a logged warning, and other exceptions reach the caller.
    /// </summary>
    private async Task LoadExistingAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<DriverBackupEntry> entries;
        try
        {
            entries = await _backup.FindBackupsAsync(TargetDirectory, cancellationToken);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Sicherungen in {Folder} konnten nicht gelesen werden.", TargetDirectory);
            entries = Array.Empty<DriverBackupEntry>(); // Bewusste Grenze: nicht lesbarer Ordner – neutral leer
        }

        // The list is replaced even after a read error, so the backups of a previous folder never
        // stay visible.
        ExistingBackups.Clear();
        foreach (var entry in entries)
        {
            ExistingBackups.Add(new ExistingBackupItemViewModel(entry, _backup, _dialogs));
        }

        HasExistingBackups = ExistingBackups.Count > 0;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ChooseTargetAsync()
    {
        // A null result means the dialog was dismissed, and the target then stays unchanged. The
        // dialog opens at the current target.
        var chosen = _dialogs.SelectFolder("Zielordner für die Sicherung wählen", TargetDirectory);
        if (chosen is null)
        {
            return;
        }

        // Setting the property also raises IsDefaultTarget, and the following load shows the
        // backups of the new folder.
        TargetDirectory = chosen;
        await LoadExistingAsync(CancellationToken.None);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task UseDefaultTargetAsync()
    {
        TargetDirectory = _paths.BackupsDirectory;
        await LoadExistingAsync(CancellationToken.None);
    }

    private bool IsIdle() => !IsBackingUp;

    [RelayCommand(CanExecute = nameof(CanBackupSelected))]
    private Task BackupSelectedAsync() =>
        RunAsync(Drivers.Where(d => d.IsSelected).ToList());

    private bool CanBackupSelected() => !IsLoading && !IsBackingUp && Drivers.Any(d => d.IsSelected);

    [RelayCommand(CanExecute = nameof(CanBackupAll))]
    private Task BackupAllAsync() => RunAsync(Drivers.ToList());

    private bool CanBackupAll() => !IsLoading && !IsBackingUp && Drivers.Count > 0;

    /// <summary>
    /// Only signals the token; RunAsync's OperationCanceledException handler then sets the result.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBackingUp))]
    private void Cancel() => _backupCts?.Cancel();

    /// <summary>
    /// Sichert die gewählten Treiber – immer erst nach expliziter Bestätigung.
    /// </summary>
    private async Task RunAsync(IReadOnlyList<BackupDriverItemViewModel> items)
    {
        // An empty list returns silently, without showing a dialog.
        if (items.Count == 0)
        {
            return;
        }

        // A single item is named, for example "den Treiber von „X“". Several items are counted,
        // for example "3 Treiberpakete".
        var what = items.Count == 1
            ? $"den Treiber von „{items[0].Name}“"
            : $"{items.Count} Treiberpakete";

        var confirmed = _dialogs.Confirm(
            "Treiber sichern",
            $"TreiberPilot sichert {what} aus dem Windows-Treiberspeicher.\n\n" +
            $"Ziel: {TargetDirectory}\n\n" +
            "Kopiert werden die Treiberdateien mit einem Manifest und Prüfsummen; danach wird jede Sicherung geprüft. Am System wird nichts verändert.\n\n" +
            LimitationText + "\n\n" +
            "Jetzt sichern?");
        // If the user declines, nothing is reset, and the results of a previous run stay visible.
        if (!confirmed)
        {
            return;
        }

        Results.Clear();
        ResultText = null;
        ProgressValue = 0;
        ProgressText = "Sicherung wird vorbereitet …";
        // Becomes busy before the backup service is called, which disables the other commands and
        // enables Cancel.
        IsBackingUp = true;
        _backupCts = new CancellationTokenSource();

        var progress = new Progress<BackupProgress>(p =>
        {
            // A Fraction of 0.5 gives 50; values outside 0 to 1 are clamped to the 0–100 bar
            // range.
            ProgressValue = Math.Clamp(p.Fraction * 100d, 0d, 100d);
            // Done + 1 names the item in progress, capped at Total. With Done 2 and Total 3 the
            // text reads "3 von 3", and with Done 3 it also reads "3 von 3" rather than "4 von 3".
            ProgressText = $"{p.Stage} ({Math.Min(p.Done + 1, p.Total)} von {p.Total})";
        });

        try
        {
            // Only the first entry of each INF group is passed, so a package shared by several
            // devices is backed up once.
            var entries = items.Select(i => i.Entries[0]).ToList();
            var result = await _backup.BackupAsync(entries, TargetDirectory, progress, _backupCts.Token);
            ShowResult(result);
        }
        catch (OperationCanceledException)
        {
            ResultBadge = new StatusBadgeViewModel("Neutral", "Abgebrochen");
            ResultText = "Die Sicherung wurde abgebrochen. Bereits fertige Sicherungen bleiben erhalten und sind geprüft.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sicherung fehlgeschlagen.");
            ResultBadge = new StatusBadgeViewModel("Problem", "Fehlgeschlagen");
            ResultText = "Die Sicherung ist fehlgeschlagen. Details stehen im Protokoll.";
        }
        finally
        {
            // Runs after success, cancellation or failure alike. It resets the busy state,
            // releases the token source and reloads the folder so that newly written backups
            // appear.
            IsBackingUp = false;
            ProgressText = "";
            _backupCts.Dispose();
            _backupCts = null;
            await LoadExistingAsync(CancellationToken.None);
        }
    }

    private void ShowResult(BackupRunResult result)
    {
        // Lists the non-skipped items first and the skipped ones after them, each group in its
        // original order. For example, [Skipped A, Done B, Failed C] is shown as B, C, A.
        foreach (var item in result.Items.Where(i => i.State != BackupItemState.Skipped)
                                         .Concat(result.Items.Where(i => i.State == BackupItemState.Skipped)))
        {
            Results.Add(new BackupResultItemViewModel(item));
        }

        // Any outcome other than Succeeded or PartiallySucceeded shows the problem badge.
        ResultBadge = result.Outcome switch
        {
            OperationOutcome.Succeeded => new StatusBadgeViewModel("Ok", "Gesichert"),
            OperationOutcome.PartiallySucceeded => new StatusBadgeViewModel("Check", "Teilweise"),
            _ => new StatusBadgeViewModel("Problem", "Fehlgeschlagen")
        };
        ResultText = result.Message;

        // Clearing the selection raises each item's PropertyChanged, which disables
        // Backup-selected again. This happens only after a completed run, so a cancelled or failed
        // run keeps the selection.
        foreach (var d in Drivers)
        {
            d.IsSelected = false;
        }
    }
}
