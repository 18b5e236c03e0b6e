/*
 * Backs the settings page: on navigation it loads AppSettings into observable properties, and
 * SaveAsync writes them back as one new AppSettings, turning validation errors into ErrorMessage.
 * It also shows the state of the maintenance task, pushed by IMaintenanceScheduleService, and the
 * download storage. Its commands pick or reset the backup folder, delete downloaded packages, and
 * check or back up the database. The CommunityToolkit generators turn each [ObservableProperty]
 * field into a notifying property and each [RelayCommand] method into a command.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Validation;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Die Seite „Einstellungen“: Prüfrhythmus, Benachrichtigungen, Sicherung vor Installationen,
/// Online-Suche und Protokoll; dazu die geplante Wartungsaufgabe, die geladenen Treiberpakete und
/// die Datenbank.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly ISettingsService _settings;
    private readonly IMaintenanceScheduleService _schedule;
    private readonly IDriverDownloadService _downloads;
    private readonly IDatabaseMaintenance _database;
    private readonly IAppPaths _paths;
    private readonly IDialogService _dialogs;
    private readonly ILogger<SettingsViewModel> _logger;

    public SettingsViewModel(ISettingsService settings, IMaintenanceScheduleService schedule, IDriverDownloadService downloads,
        IDatabaseMaintenance database, IAppPaths paths, IDialogService dialogs, ILogger<SettingsViewModel> logger)
    {
        _settings = settings;
        _schedule = schedule;
        _downloads = downloads;
        _database = database;
        _paths = paths;
        _dialogs = dialogs;
        _logger = logger;
        // Weekly is preselected until OnNavigatedToAsync replaces it; ScheduleOptions is a
        // property initializer, so it is filled before this constructor body runs.
        _selectedScanSchedule = ScheduleOptions[2];
        _selectedWatchlistInterval = ScheduleOptions[2];
        // The task state changes after every save; the handler may run on another thread.
        _schedule.StateChanged += (_, state) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ShowTask(state));
    }

    public override string Title => "Einstellungen";

    public IReadOnlyList<ScheduleOption> ScheduleOptions { get; } =
    [
        new(ScanSchedule.Manual, "Nur manuell"),
        new(ScanSchedule.Daily, "Täglich"),
        new(ScanSchedule.Weekly, "Wöchentlich"),
        new(ScanSchedule.Monthly, "Monatlich"),
    ];

    [ObservableProperty] private ScheduleOption _selectedScanSchedule;
    [ObservableProperty] private ScheduleOption _selectedWatchlistInterval;
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private bool _backupBeforeInstall;
    [ObservableProperty] private string? _customBackupDirectory;
    [ObservableProperty] private bool _allowOnlineDriverSearch;
    [ObservableProperty] private bool _checkForSoftwareUpdates;
    [ObservableProperty] private bool _detailedLogging;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _savedMessage;
    /// <summary>
    /// Keeps this text until a task state arrives, either from LastState or from the StateChanged
    /// event.
    /// </summary>
    [ObservableProperty] private string _taskText = "Noch nicht abgeglichen.";
    [ObservableProperty] private string _storageText = "";
    [ObservableProperty] private string? _databaseText;

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.LoadAsync(cancellationToken);
        // First throws if the stored schedule is not one of the four options, so the settings and
        // ScheduleOptions must use the same values.
        SelectedScanSchedule = ScheduleOptions.First(o => o.Value == settings.ScanSchedule);
        SelectedWatchlistInterval = ScheduleOptions.First(o => o.Value == settings.WatchlistInterval);
        NotificationsEnabled = settings.NotificationsEnabled;
        BackupBeforeInstall = settings.BackupBeforeInstall;
        CustomBackupDirectory = settings.CustomBackupDirectory;
        AllowOnlineDriverSearch = settings.AllowOnlineDriverSearch;
        CheckForSoftwareUpdates = settings.CheckForSoftwareUpdates;
        DetailedLogging = settings.DetailedLogging;
        // With no known state yet, TaskText keeps its current text; later states arrive through
        // StateChanged.
        if (_schedule.LastState is { } state)
        {
            ShowTask(state);
        }

        ShowStorage();
    }

    /// <summary>Invalid values are shown all at once and nothing is stored; a saved change re-syncs the maintenance task.</summary>
    [RelayCommand]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Both messages are cleared first so that a text from an earlier attempt does not linger
        // next to the new result.
        ErrorMessage = null;
        SavedMessage = null;
        try
        {
            await _settings.SaveAsync(new AppSettings
            {
                ScanSchedule = SelectedScanSchedule.Value,
                WatchlistInterval = SelectedWatchlistInterval.Value,
                NotificationsEnabled = NotificationsEnabled,
                BackupBeforeInstall = BackupBeforeInstall,
                CustomBackupDirectory = CustomBackupDirectory,
                AllowOnlineDriverSearch = AllowOnlineDriverSearch,
                CheckForSoftwareUpdates = CheckForSoftwareUpdates,
                DetailedLogging = DetailedLogging,
            }, cancellationToken);
            SavedMessage = "Einstellungen gespeichert.";
        }
        catch (SettingsValidationException exception)
        {
            // All validation errors are joined with spaces into one message; other exceptions are
            // not caught here.
            ErrorMessage = string.Join(" ", exception.Errors);
        }
    }

    [RelayCommand]
    private void ChooseBackupDirectory()
    {
        // The dialog opens in the custom folder if one is set, otherwise in the default backups
        // folder; cancelling returns null and changes nothing.
        var folder = _dialogs.SelectFolder("Ordner für Treibersicherungen wählen", CustomBackupDirectory ?? _paths.BackupsDirectory);
        if (folder is null)
        {
            return;
        }

        if (PathValidator.IsValidDataDirectory(folder, out var reason))
        {
            CustomBackupDirectory = folder;
        }
        else
        {
            // A rejected folder leaves CustomBackupDirectory as it was; reason is expected to be
            // set whenever validation fails.
            _dialogs.ShowError("Ordner nicht zulässig", reason!);
        }
    }

    [RelayCommand]
    private void UseDefaultBackupDirectory() => CustomBackupDirectory = null;

    [RelayCommand]
    private async Task DeleteDownloadsAsync(CancellationToken cancellationToken)
    {
        if (!_dialogs.Confirm("Treiberpakete löschen", "Alle heruntergeladenen Treiberpakete werden gelöscht. Installierte Treiber bleiben erhalten."))
        {
            return;
        }

        var count = await _downloads.DeletePackagesAsync(cancellationToken);
        SavedMessage = string.Create(CultureInfo.CurrentCulture, $"{count} Treiberpakete gelöscht.");
        // Storage is refreshed afterwards so that the size shown matches what remains.
        ShowStorage();
    }

    [RelayCommand]
    private async Task CheckDatabaseAsync(CancellationToken cancellationToken)
    {
        var problems = await _database.CheckIntegrityAsync(cancellationToken);
        // An empty problem list is reported as a healthy database; any problems are joined with
        // semicolons.
        DatabaseText = problems.Count == 0 ? "Die Datenbank ist in Ordnung." : "Die Datenbank meldet Fehler: " + string.Join("; ", problems);
    }

    [RelayCommand]
    private async Task BackupDatabaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            var file = await _database.CreateBackupAsync(_paths.DatabaseBackupsDirectory, "manuell", cancellationToken);
            DatabaseText = "Sicherung gespeichert: " + file;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are logged and shown with their message; other exceptions
            // propagate to the command.
            _logger.LogError(exception, "Datenbanksicherung fehlgeschlagen.");
            DatabaseText = "Die Datenbank konnte nicht gesichert werden: " + exception.Message;
        }
    }

    /// <summary>
    /// An unsupported or unregistered task shows only its message; a registered one is prefixed
    /// with its interval, for example "Geplante Wartung alle 7 Tage." followed by the message.
    /// </summary>
    private void ShowTask(MaintenanceTaskState state) =>
        TaskText = !state.IsSupported ? state.Message
            : state.IsRegistered ? string.Create(CultureInfo.CurrentCulture, $"Geplante Wartung alle {state.DaysInterval} Tage. {state.Message}")
            : state.Message;

    private void ShowStorage()
    {
        var storage = _downloads.GetStorageInfo();
        // Complete and partial downloads are summed and divided by 1,048,576, so 1,572,864 bytes
        // show as 1.5 MB, written with the current culture's decimal separator.
        StorageText = string.Create(CultureInfo.CurrentCulture,
            $"{storage.PackageCount} Treiberpakete, {(storage.PackageBytes + storage.PartialBytes) / 1048576.0:0.#} MB in {storage.Directory}");
    }
}
