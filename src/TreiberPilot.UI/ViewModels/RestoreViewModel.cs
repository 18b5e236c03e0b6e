/*
 * A view model for a restore page. It lists the newest revertible installation per device from the
 * history and the backups found in the backup directory. From there the user can revert an
 * installation, restore a backup onto a matching present device, or import backups from a chosen
 * folder. LoadAsync checks the installation service state, reads the driver inventory and rebuilds
 * both lists from that one inventory snapshot. Revert and restore first ask for confirmation, then
 * go through RunServiceAsync, which calls the installer, shows the result, writes a history record
 * and reloads with a fresh inventory. IsLoading, IsBusy and ServiceAvailable gate the page
 * commands and, through NotifyItems, the commands of every list item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Wiederherstellung: frühere Installationen aus dem Verlauf rückgängig machen
/// und gesicherte Treiber (aus <c>Sicherungen</c> oder von einem USB-Stick) erneut
/// einspielen. Beides läuft über den Installationsdienst – ohne installierten Dienst
/// bleibt das gesperrt und die vorhandenen Einträge werden
/// nur angezeigt, aber nicht ausgeführt.
/// </summary>
public sealed partial class RestoreViewModel : PageViewModel
{
    /// <summary>
    /// Values written as SourceName into history records. LoadInstallationsAsync filters on
    /// RevertSource, so a device whose newest record is a revert gets no entry in the revert list.
    /// </summary>
    public const string RestoreSource = "Sicherung";
    public const string RevertSource = "Rückgängig";

    private readonly IDriverInventoryService drivers;
    private readonly IDriverBackupService backup;
    private readonly IInstallationHistoryRepository history;
    private readonly IDriverInstallationService installer;
    private readonly IAppPaths paths;
    private readonly IDialogService dialogs;
    private readonly ILogger<RestoreViewModel> logger;

    /// <summary>
    /// Only stores the dependencies; nothing is loaded until the page is navigated to.
    /// </summary>
    public RestoreViewModel(
        IDriverInventoryService drivers,
        IDriverBackupService backup,
        IInstallationHistoryRepository history,
        IDriverInstallationService installer,
        IAppPaths paths,
        IDialogService dialogs,
        ILogger<RestoreViewModel> logger)
    {
        this.drivers = drivers;
        this.backup = backup;
        this.history = history;
        this.installer = installer;
        this.paths = paths;
        this.dialogs = dialogs;
        this.logger = logger;
    }

    public override string Title => "Wiederherstellung";

    /// <summary>
    /// The directory that LoadBackupsAsync scans and under which ImportAsync creates its Import
    /// subfolder.
    /// </summary>
    public string BackupsDirectory => paths.BackupsDirectory;

    /// <summary>
    /// Besides the two page commands named here, OnIsLoadingChanged also re-evaluates the item
    /// commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(ImportCommand))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(ImportCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? serviceHint;

    /// <summary>
    /// Starts as true and is recomputed on every load. Only NotInstalled turns it false; any other
    /// service state counts as available.
    /// </summary>
    [ObservableProperty]
    private bool serviceAvailable = true;

    [ObservableProperty]
    private bool hasInstallations;

    [ObservableProperty]
    private bool hasBackups;

    [ObservableProperty]
    private string progressText = "";

    /// <summary>
    /// Drives HasResult. ShowResult assigns this last, so the result panel appears only after
    /// title, badge and details are already set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string? resultText;

    [ObservableProperty]
    private string resultTitle = "";

    /// <summary>
    /// Placeholder badge until the first operation produces a result.
    /// </summary>
    [ObservableProperty]
    private StatusBadgeViewModel resultBadge = new("Neutral", "");

    /// <summary>Zusatzmeldungen (Sicherung, Wiederherstellungspunkt, Protokoll) des letzten Vorgangs.</summary>
    public ObservableCollection<string> ResultDetails { get; } = [];

    public bool HasResult => ResultText is not null;

    public ObservableCollection<RevertItemViewModel> Installations { get; } = [];

    public ObservableCollection<RestoreBackupItemViewModel> Backups { get; } = [];

    /// <summary>
    /// Navigation accepts a cached inventory via GetOrRefreshAsync, while the Refresh command
    /// forces a new scan.
    /// </summary>
    protected override Task OnNavigatedToAsync(CancellationToken cancellationToken) =>
        LoadAsync(refresh: false, cancellationToken);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task RefreshAsync() => LoadAsync(refresh: true, CancellationToken.None);

    /// <summary>
    /// Gates Refresh and Import. Item commands instead go through CanRunService, which also
    /// requires the service.
    /// </summary>
    private bool IsIdle() => !IsLoading && !IsBusy;

    private async Task LoadAsync(bool refresh, CancellationToken cancellationToken)
    {
        // Setting this disables Refresh and Import and the item commands while the lists are
        // rebuilt; the previous error is cleared first.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Ohne Dienst ist Rückgängig/Einspielen gesperrt – Listen bleiben sichtbar.
            var service = await installer.GetServiceStateAsync(cancellationToken);
            ServiceAvailable = service != InstallationServiceState.NotInstalled;
            ServiceHint = ServiceAvailable
                ? null
                : "Noch nicht verfügbar: Der Installationsdienst TreiberPilotService ist nicht installiert (z. B. im "
                    + "Entwicklungsbuild). Rückgängig und Einspielen funktionieren erst nach der Installation mit dem "
                    + "Setup. Anzeigen und Prüfen geht trotzdem.";

            // refresh true forces a new inventory scan. Service operations pass true because the
            // active driver may have changed.
            var inventory = refresh
                ? await drivers.RefreshAsync(cancellationToken)
                : await drivers.GetOrRefreshAsync(cancellationToken);
            IReadOnlyList<DriverEntry> entries = inventory.Entries;

            // Both lists are matched against the same entries snapshot. An exception from
            // LoadInstallationsAsync leaves the backup list from the previous load in place.
            await LoadInstallationsAsync(entries, cancellationToken);
            await LoadBackupsAsync(entries, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; the finally block still resets IsLoading.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure becomes ErrorMessage. Whatever the lists held or had already been
            // rebuilt stays on screen.
            logger.LogError(exception, "Wiederherstellung konnte nicht geladen werden.");
            ErrorMessage = "Die Daten für die Wiederherstellung konnten nicht geladen werden. "
                + "Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadInstallationsAsync(
        IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        // Jeweils die letzte Installation pro Gerät, sofern sie kein Rückgängig-Eintrag ist,
        // erfolgreich oder teilweise war und eine installierte Version kennt.
        var records = await history.GetRecentAsync(100, cancellationToken);
        // Only the newest 100 history records are considered, grouped by device ignoring case.
        // Example: device A with Succeeded v2 at 10:00 and a revert at 11:00 yields the revert as
        // newest, which is filtered out, so A gets no entry. Device B whose newest record failed
        // also drops out instead of falling back to an older success.
        var candidates = records
            .GroupBy(r => r.DeviceInstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.Date).First())
            .Where(r => r.SourceName != RevertSource
                && r.Outcome is OperationOutcome.Succeeded or OperationOutcome.PartiallySucceeded
                && !string.IsNullOrWhiteSpace(r.InstalledVersion))
            .OrderByDescending(r => r.Date)
            .ToList();

        // The list is rebuilt from scratch. Here target is matched only by instance id, without
        // the IsPresent check used in FindTarget, and is null when the device is not in the
        // inventory.
        Installations.Clear();
        foreach (var record in candidates)
        {
            // Gerät noch vorhanden und weiterhin mit genau der Version aktiv? Sonst
            // bleibt der Eintrag stehen, der Rückgängig-Button ist aber gesperrt.
            var target = entries.FirstOrDefault(e =>
                string.Equals(e.Device.DeviceInstanceId, record.DeviceInstanceId,
                    StringComparison.OrdinalIgnoreCase));
            Installations.Add(new RevertItemViewModel(record, target, this));
        }

        // HasInstallations and HasBackups are set after each rebuild, so they always reflect the
        // current lists.
        HasInstallations = Installations.Count > 0;
    }

    private async Task LoadBackupsAsync(
        IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        IReadOnlyList<DriverBackupEntry> found;
        try
        {
            // IO and access errors yield an empty list with a warning, so an unreadable directory
            // shows no backups and no error message. Other exceptions reach LoadAsync.
            found = await backup.FindBackupsAsync(paths.BackupsDirectory, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Sicherungen konnten nicht gelesen werden.");
            found = Array.Empty<DriverBackupEntry>();
        }

        Backups.Clear();
        foreach (var entry in found)
        {
            // Each backup is wrapped twice: an ExistingBackupItemViewModel holding the backup and
            // dialog services, then a restore item carrying the found target, which may be null.
            var item = new ExistingBackupItemViewModel(entry, backup, dialogs);
            Backups.Add(new RestoreBackupItemViewModel(item, FindTarget(entry.Manifest, entries), this));
        }

        HasBackups = Backups.Count > 0;
    }

    /// <summary>
    /// Passendes Zielgerät zum Sicherungs-Manifest unter den vorhandenen Geräten:
    /// erst dieselbe Geräte-Instanz, dann irgendeines mit derselben Hardware-ID.
    /// </summary>
    internal static DriverEntry? FindTarget(DriverBackupManifest manifest,
        IReadOnlyList<DriverEntry> entries)
    {
        // Only present devices qualify. An exact instance id match wins; otherwise the first
        // present device, in inventory order, that shares any hardware id, compared ignoring case.
        // Example: a manifest for an instance that no longer exists, with hardware id X, matches
        // the first present device listing X. Returns null if nothing matches.
        var present = entries.Where(e => e.Device.IsPresent).ToList();
        return present.FirstOrDefault(e =>
                string.Equals(e.Device.DeviceInstanceId, manifest.DeviceInstanceId,
                    StringComparison.OrdinalIgnoreCase))
            ?? present.FirstOrDefault(e => e.Device.HardwareIds.Any(id =>
                manifest.HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase)));
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ImportAsync()
    {
        // A null folder means the dialog was cancelled; the method returns without touching any
        // state.
        var folder = dialogs.SelectFolder(
            "Ordner mit TreiberPilot-Sicherungen wählen (z. B. USB-Stick)");
        if (folder is null)
        {
            return;
        }

        IsBusy = true;
        ProgressText = "Sicherungen werden importiert und geprüft …";
        try
        {
            // Importiert wird in den Unterordner „Import“ des Sicherungsordners.
            var staging = Path.Combine(paths.BackupsDirectory, "Import");
            // Runs with CancellationToken.None, so the import cannot be cancelled from this page.
            var result = await backup.ImportAsync(folder, staging, CancellationToken.None);

            var badge = result.Outcome switch
            {
                OperationOutcome.Succeeded => new StatusBadgeViewModel("Ok", "Importiert"),
                OperationOutcome.PartiallySucceeded => new StatusBadgeViewModel("Check", "Teilweise"),
                _ => new StatusBadgeViewModel("Problem", "Nicht importiert"),
            };
            // The message comes from the import result. The details list only the failed items,
            // each as device name and message.
            ShowResult("Import", badge,
                result.Message,
                result.Items
                    .Where(i => i.State == BackupItemState.Failed)
                    .Select(i => $"{i.DeviceName}: {i.Message}"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Import fehlgeschlagen.");
            ShowResult("Import", new StatusBadgeViewModel("Problem", "Fehlgeschlagen"),
                $"Der Import ist fehlgeschlagen: {exception.Message}", Array.Empty<string>());
        }
        finally
        {
            IsBusy = false;
            ProgressText = "";
        }

        // Reloads with the cached inventory, since an import changes backups but not the installed
        // drivers.
        await LoadAsync(refresh: false, CancellationToken.None);
    }

    internal async Task RevertAsync(RevertItemViewModel item)
    {
        var record = item.Record;
        // Declining the confirmation returns before any state changes.
        if (!dialogs.Confirm(
            title: "Installation rückgängig machen",
            message: $"Gerät: {record.DeviceName}\n"
                + $"Von TreiberPilot installiert: Version {record.InstalledVersion} ({record.Date.ToLocalTime():g})\n\n"
                + $"{item.PlanText}\n\n"
                + "Vorher prüft der Dienst erneut, dass genau diese Version noch aktiv ist. Ein Wiederherstellungspunkt "
                + "wird angefordert. Windows startet nicht automatisch neu.\n\n"
                + "Jetzt rückgängig machen?"))
        {
            return;
        }

        // The request names the recorded device and version, together with the backup path stored
        // in the history record.
        await RunServiceAsync(
            title: $"Rückgängig: {record.DeviceName}",
            run: progress => installer.RevertInstallationAsync(new InstallationRevertRequest(
                record.DeviceInstanceId,
                record.DeviceName,
                record.InstalledVersion,
                record.BackupPath), progress, CancellationToken.None),
            toRecord: result => new InstallationRecord(
                record.DeviceInstanceId, record.DeviceName, RevertSource, record.HardwareId,
                record.InstalledVersion, record.OldVersion, result.InstalledVersion, result.Outcome,
                result.Restart, result.WindowsExitCode, result.Message, null,
                result.BackupPath, result.BackupMessage, result.RestorePointMessage, result.LogPath,
                DateTimeOffset.UtcNow));
    }

    internal async Task RestoreAsync(RestoreBackupItemViewModel item)
    {
        var manifest = item.Backup.Entry.Manifest;
        // Target is dereferenced without a check, so this method expects an item whose target was
        // found.
        var target = item.Target!;
        if (!dialogs.Confirm(
            title: "Sicherung einspielen",
            message: $"Sicherung: {manifest.DeviceName}, {manifest.Provider} Version {manifest.Version} "
                + $"(gesichert am {manifest.CreatedAt.ToLocalTime():g})\n"
                + $"Für: {target.Device.DeviceName}\n"
                + $"Aktuell aktiv: {target.Driver?.Version ?? "kein Treiber"}\n\n"
                + "Der Dienst kopiert die Sicherung in seinen geschützten Bereich, prüft sie dort erneut "
                + "(Prüfsummen, Signatur, Hardware-ID) und sichert vorher den aktuellen Treiber. Ein "
                + "Wiederherstellungspunkt wird angefordert. Windows startet nicht automatisch neu.\n\n"
                + "Hinweis: Windows spielt den Treiber für alle Geräte mit derselben Hardware-ID ein.\n\n"
                + "Jetzt einspielen?"))
        {
            return;
        }

        // The service receives the backup folder and the target instance id; the hardware-id note
        // in the dialog warns that other devices can be affected.
        await RunServiceAsync(
            title: $"Sicherung: {target.Device.DeviceName}",
            run: progress => installer.RestoreBackupAsync(new DriverRestoreRequest(
                item.Backup.Entry.Folder,
                target.Device.DeviceInstanceId,
                target.Device.DeviceName), progress, CancellationToken.None),
            toRecord: result => new InstallationRecord(
                target.Device.DeviceInstanceId, target.Device.DeviceName, RestoreSource,
                target.Device.HardwareIds.FirstOrDefault(id => manifest.HardwareIds.Contains(id,
                    StringComparer.OrdinalIgnoreCase)) ?? string.Empty,
                target.Driver?.Version, manifest.Version, result.InstalledVersion, result.Outcome,
                result.Restart, result.WindowsExitCode, result.Message, null,
                result.BackupPath, result.BackupMessage, result.RestorePointMessage, result.LogPath,
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Combined gate for the item commands. NotifyItems re-evaluates them whenever any of these
    /// three inputs changes.
    /// </summary>
    internal bool CanRunService => ServiceAvailable && !IsBusy && !IsLoading;

    private async Task RunServiceAsync(string title,
        Func<IProgress<string>, Task<InstallationResult>> run,
        Func<InstallationResult, InstallationRecord> toRecord)
    {
        // Clearing ResultText hides the previous result while the new operation runs.
        IsBusy = true;
        ResultText = null;
        ProgressText = "Auftrag wird an den Installationsdienst übergeben …";
        try
        {
            // Progress<string> captures the synchronization context at construction, so stage
            // reports from the service update ProgressText on the UI thread.
            var result = await run(new Progress<string>(stage => ProgressText = stage));

            // Example: Succeeded with RestartRequirement.Required shows "Neustart nötig"; any
            // outcome other than the two successes shows "Problem".
            var badge = result.Outcome switch
            {
                OperationOutcome.Succeeded => new StatusBadgeViewModel(
                    "Ok", result.Restart == RestartRequirement.Required ? "Neustart nötig" : "Erledigt"),
                OperationOutcome.PartiallySucceeded => new StatusBadgeViewModel("Check", "Bitte prüfen"),
                _ => new StatusBadgeViewModel("Problem", "Nicht durchgeführt"),
            };
            // Null and blank entries are dropped, so only the backup, restore point and log
            // messages that actually exist appear as details.
            ShowResult(title, badge, result.Message,
                new[] { result.BackupMessage, result.RestorePointMessage,
                    result.LogPath is null ? null : $"Protokoll: {result.LogPath}" }
                    .Where(s => !string.IsNullOrWhiteSpace(s))!);

            // History is written only when the service returned a result; a failing save is only
            // logged, so the shown result stays.
            await SaveHistoryAsync(toRecord(result));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Vorgang {Title} fehlgeschlagen.", title);
            ShowResult(title, new StatusBadgeViewModel("Problem", "Fehlgeschlagen"),
                "Der Vorgang ist fehlgeschlagen. Details stehen im Protokoll.", Array.Empty<string>());
        }
        finally
        {
            IsBusy = false;
            ProgressText = "";
        }

        // Refreshes the inventory because the operation may have replaced the active driver.
        await LoadAsync(refresh: true, CancellationToken.None);
    }

    private async Task SaveHistoryAsync(InstallationRecord record)
    {
        try
        {
            // Uses CancellationToken.None and swallows every exception, so a history problem never
            // masks the operation's result.
            await history.SaveAsync(record, CancellationToken.None);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Verlauf konnte nicht gespeichert werden.");
        }
    }

    private void ShowResult(string title, StatusBadgeViewModel badge, string? message,
        IEnumerable<string> details)
    {
        // Title, badge and details are set before ResultText, so HasResult flips only once
        // everything is filled in.
        ResultTitle = title;
        ResultBadge = badge;
        ResultDetails.Clear();
        foreach (var detail in details)
        {
            ResultDetails.Add(detail);
        }
        ResultText = message;
    }

    /// <summary>
    /// The item commands are not tied to these properties by attributes, so every list item is told
    /// to re-check CanExecute.
    /// </summary>
    private void NotifyItems()
    {
        foreach (var item in Installations)
        {
            item.RevertCommand.NotifyCanExecuteChanged();
        }
        foreach (var item in Backups)
        {
            item.RestoreCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Each of the three CanRunService inputs triggers NotifyItems when it changes.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => NotifyItems();

    partial void OnIsBusyChanged(bool value) => NotifyItems();

    partial void OnServiceAvailableChanged(bool value) => NotifyItems();
}
