/*
 * Runs a two-PC offline driver workflow. On the PC without internet it saves a hardware report to
 * a chosen folder. On a PC with internet it opens that report, queries the driver sources (all
 * except Windows Update) for the report's problem devices, downloads and checks packages, and
 * writes them as a transfer to a folder. Back on the PC without internet it imports the newest
 * transfer, matches each package to a present device, verifies it, and installs it only after a
 * confirmation. Long steps go through RunAsync, which sets IsBusy and owns the one
 * CancellationTokenSource that Cancel uses; changes to IsBusy and ServiceAvailable re-evaluate
 * item commands and the ready-package count.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Der Offline-Modus im eigenen Bereich: Hardwarebericht an einem PC
/// erstellen, die gesuchten Pakete aller Quellen samt Prüfsummen auf
/// einen USB-Stick kopieren und vom zweiten PC übernehmen.
/// Nichts hiervon installiert ohne Zutun.
/// </summary>
public sealed partial class OfflineModeViewModel : PageViewModel
{
    // Präfix für die Quelle im Installationsverlauf, wenn aus einer
    // Übertragung installiert wird.
    public const string OfflineSourcePrefix = "Offline · ";

    /// <summary>
    /// File dialog filter in description|pattern pairs: the first pair shows only report files, the
    /// second any JSON file.
    /// </summary>
    public const string ReportFilter =
        "TreiberPilot-Hardwarebericht (*.treiberpilot-bericht.json)|*.treiberpilot-bericht.json|JSON-Dateien (*.json)|*.json";

    private readonly IHardwareInventoryService _hardware;
    private readonly ISystemInformationService _system;
    private readonly IOfflineTransferService _offline;
    /// <summary>
    /// Filled once in the constructor and never changed afterwards, so CanSearch and the query loop
    /// in SearchOnlineAsync always see the same set of sources.
    /// </summary>
    private readonly IReadOnlyList<IDriverSource> _sources;
    private readonly IDriverDownloadService _downloads;
    private readonly IDriverInstallationService _installer;
    private readonly IInstallationHistoryRepository _history;
    private readonly IManufacturerSourceResolver _manufacturers;
    private readonly IDriverInventoryService _drivers;
    private readonly IDialogService _dialogs;
    private readonly IAppPaths _paths;
    private readonly ILogger<OfflineModeViewModel> _logger;
    /// <summary>
    /// Optional; when it is null, IsOfflineLicensed treats the offline feature as enabled.
    /// </summary>
    private readonly ILicenseService? _license;
    /// <summary>
    /// Non-null only while RunAsync is running. Cancel uses a null-conditional call, so cancelling
    /// outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public OfflineModeViewModel(
        IHardwareInventoryService hardware,
        ISystemInformationService system,
        IOfflineTransferService offline,
        IEnumerable<IDriverSource> sources,
        IDriverDownloadService downloads,
        IDriverInstallationService installer,
        IInstallationHistoryRepository history,
        IManufacturerSourceResolver manufacturers,
        IDriverInventoryService drivers,
        IDialogService dialogs,
        IAppPaths paths,
        ILogger<OfflineModeViewModel> logger,
        ILicenseService? license = null)
    {
        _license = license;
        _hardware = hardware;
        _system = system;
        _offline = offline;
        // Removes sources whose name is exactly "Windows Update" (ordinal, case-sensitive);
        // WindowsUpdateHint tells the user about this. ToList keeps a fixed snapshot of the
        // injected sources.
        _sources = sources.Where(s => s.SourceName != "Windows Update").ToList();
        _downloads = downloads;
        _installer = installer;
        _history = history;
        _manufacturers = manufacturers;
        _drivers = drivers;
        _dialogs = dialogs;
        _paths = paths;
        _logger = logger;
    }

    public override string Title => "Offline-Modus";

    // Offline-Modus ist Pro: ohne Lizenz zeigt die Ansicht den Hinweis.
    [ObservableProperty] private bool _isProLocked;
    /// <summary>
    /// Adds a note that saving the report still works, which matches ExportReportAsync having no
    /// license check.
    /// </summary>
    public string ProLockText => ProFeatures.LockedMessage(ProFeature.OfflineMode)
                                 + " Den Hardwarebericht dieses PCs kannst du trotzdem speichern.";

    /// <remarks>Ohne Lizenz-Dienst offen.</remarks>
    private bool IsOfflineLicensed() => _license == null || _license.IsEnabled(ProFeature.OfflineMode);

    public string WindowsUpdateHint =>
        "Windows Update für einen anderen PC: Noch nicht verfügbar. Gesucht wird bei den Herstellerquellen.";

    /// <summary>
    /// Besides the commands listed here, OnIsBusyChanged also re-evaluates the commands of every
    /// import and device item through NotifyItems.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(ExportReportCommand), nameof(ImportTransferCommand), nameof(OpenReportCommand),
        nameof(SearchOnlineCommand), nameof(CreateTransferCommand), nameof(CancelCommand))]
    private bool _isBusy;

    /// <summary>
    /// Set from progress callbacks during a run and cleared in RunAsync's finally block, so it is
    /// empty again once a run ends.
    /// </summary>
    [ObservableProperty] private string _progressText = string.Empty;

    /// <summary>
    /// Installation braucht den Dienst TreiberPilotService. Downloaden,
    /// Übertragen und Einspielen funktionieren ohne ihn – im
    /// Entwicklungsbuild ist er meist nicht installiert (ehrlicher
    /// Hinweis statt Fehlversuch).
    /// </summary>
    [ObservableProperty]
    private bool _serviceAvailable = true;

    /// <summary>
    /// Stays null while the service is available; the text explains which parts still work without
    /// the service.
    /// </summary>
    [ObservableProperty] private string? _serviceHint;

    // ---- Übertragung senden ----
    [ObservableProperty] private string? _exportResultText;
    /// <summary>
    /// Each change re-evaluates OpenExportFolderCommand, which is enabled only while a path is
    /// stored.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenExportFolderCommand))]
    private string? _exportedReportPath;

    // ---- Übertragung einspielen ----
    [ObservableProperty] private string? _importResultText;
    /// <summary>
    /// Filled in ImportTransferAsync with one item per imported package, including packages without
    /// a file or without a matching device.
    /// </summary>
    public ObservableCollection<OfflineImportItemViewModel> ImportedPackages { get; } = [];
    [ObservableProperty] private bool _hasImportedPackages;

    // ---- Online suchen ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport), nameof(ReportPcText), nameof(ReportDetailsText))]
    [NotifyCanExecuteChangedFor(nameof(SearchOnlineCommand))]
    private HardwareReport? _report;
    [ObservableProperty] private string? _reportError;
    /// <summary>
    /// Holds only problem devices after a report is opened; after a search it holds devices that
    /// have an offer or a problem.
    /// </summary>
    public ObservableCollection<OfflineDeviceItemViewModel> ReportDevices { get; } = [];
    [ObservableProperty] private bool _hasReportDevices;
    [ObservableProperty] private string? _searchResultText;
    [ObservableProperty] private bool _hasSearched;

    public bool HasReport => Report is not null;
    public string ReportPcText => Report?.PcLabel ?? string.Empty;
    /// <summary>
    /// Example: WindowsVersion null and WindowsBuild empty give "Windows · erstellt am … · 12
    /// Geräte, davon 3 mit Problemen". The build part is left out whenever the build is empty.
    /// </summary>
    public string ReportDetailsText =>
        Report is null ? string.Empty
            : $"{Report.WindowsVersion ?? "Windows"}{(string.IsNullOrEmpty(Report.WindowsBuild) ? "" : $" · Build {Report.WindowsBuild}")}"
            + $" · erstellt am {Report.CreatedAt.ToLocalTime():g} · {Report.Devices.Count} Geräte, davon {Report.Devices.Count(IsProblem)} mit Problemen";

    // ---- Übertragung erstellen (Paketbaukasten) ----
    [ObservableProperty] private string? _transferResultText;
    /// <summary>
    /// Starts neutral with an empty label until the first transfer attempt sets it.
    /// </summary>
    [ObservableProperty] private StatusBadgeViewModel _transferBadge = new("Neutral", string.Empty);
    /// <summary>
    /// Computed from the items' PackagePath, so it raises no change event by itself; NotifyTransfer
    /// raises it after downloads, searches and report loads.
    /// </summary>
    public int ReadyPackageCount => ReportDevices.Count(d => d.PackagePath is not null);
    /// <summary>
    /// Example: 0 gives the hint to download first, 1 the singular text, and 4 gives "4 geprüfte
    /// Pakete liegen bereit."
    /// </summary>
    public string ReadyPackagesText => ReadyPackageCount switch
    {
        0 => "Noch keine geprüften Pakete – lade zuerst Treiber herunter.",
        1 => "1 geprüftes Paket liegt bereit.",
        _ => $"{ReadyPackageCount} geprüfte Pakete liegen bereit."
    };

    /// <summary>Geräte ohne passenden Treiber – nur sie werden gesucht und übertragen.</summary>
    private static bool IsProblem(ReportDevice device)
        => device.Status != DeviceStatus.Working || device.ErrorCode > 0;

    /// <summary>
    /// Runs on each navigation to the page: it updates the lock flag, then queries the installation
    /// service state.
    /// </summary>
    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // ohne Lizenz zeigt die Ansicht den Hinweis
        IsProLocked = !IsOfflineLicensed();

        // Dienststatus einmalig – die Übertragung und die manuelle
        // Prüfung funktionieren ohne den Dienst, Installation nicht.
        try
        {
            var state = await _installer.GetServiceStateAsync(cancellationToken);
            // Only NotInstalled counts as unavailable; every other state keeps installation
            // enabled.
            ServiceAvailable = state != InstallationServiceState.NotInstalled;
            ServiceHint = ServiceAvailable ? null
                : "Noch nicht verfügbar: Der Installationsdienst TreiberPilotService ist nicht installiert (z. B. im Entwicklungsbuild). "
                  + "Übertragene Treiber können erst nach der Installation mit dem Setup installiert werden. "
                  + "Bericht, Suche, Download und Prüfung gehen trotzdem.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Dienststatus konnte nicht ermittelt werden.");
            ServiceAvailable = false;
        }
    }

    private bool IsIdle() => !IsBusy;

    /// <summary>
    /// CanExecute names the IsBusy property, so Cancel is enabled exactly while busy. During
    /// InstallAsync IsBusy is true but _cts is null, so Cancel does nothing there.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Cancel() => _cts?.Cancel();

    // ---- Bericht erstellen & kopieren ----

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ExportReportAsync()
    {
        // The folder is chosen before RunAsync, so closing the dialog leaves IsBusy and all result
        // texts unchanged.
        var folder = _dialogs.SelectFolder("Ordner für den Hardwarebericht wählen (z. B. USB-Stick)");
        if (folder is null) return;

        await RunAsync("Hardwarebericht wird erstellt …", async ct =>
        {
            // Order matters: the device inventory and the system information both go into
            // CreateReport, and SaveReportAsync returns the path of the file it wrote.
            var inventory = await _hardware.GetOrRefreshAsync(ct);
            var system = await _system.GetSystemInformationAsync(ct);
            var report = _offline.CreateReport(inventory.Devices, system);
            var file = await _offline.SaveReportAsync(report, folder, ct);
            // Setting the path enables OpenExportFolderCommand.
            ExportedReportPath = file;
            ExportResultText = $"Gespeichert: {Path.GetFileName(file)} mit {report.Devices.Count} Geräten. "
                             + "Öffne die Datei auf einem PC mit Internet im Offline-Modus von TreiberPilot.";
        }, ex => ExportResultText = "Der Bericht konnte nicht gespeichert werden: " + ex.Message);
    }

    [RelayCommand(CanExecute = nameof(HasExportedReport))]
    private void OpenExportFolder()
    {
        // GetDirectoryName can return null, for example for a root path, and then no folder is
        // opened.
        if (ExportedReportPath is not null && Path.GetDirectoryName(ExportedReportPath) is { } folder)
            _dialogs.OpenFolder(folder);
    }

    private bool HasExportedReport() => ExportedReportPath is not null;

    // ---- Offline-Übertragung einspielen ----

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ImportTransferAsync()
    {
        // ohne Lizenz nur den Hinweis zeigen
        if (!IsOfflineLicensed())
        {
            IsProLocked = true;
            ImportResultText = ProLockText;
            return;
        }

        var folder = _dialogs.SelectFolder("Ordner mit der TreiberPilot-Übertragung wählen (z. B. USB-Stick)");
        if (folder is null) return;

        await RunAsync("Übertragung wird gesucht …", async ct =>
        {
            // The old result is cleared inside the run, so an import that fails or is cancelled
            // leaves an empty list.
            ImportedPackages.Clear();
            HasImportedPackages = false;

            // liegen in einem Ordner mehrere Übertragungen (regelmäßige
            // Offline-Aktualisierung), gilt die zuletzt erstellte
            IReadOnlyList<OfflineTransferEntry> transfers =
                await _offline.FindTransfersAsync(folder, ct);
            // FindTransfersAsync returned nothing usable, so the run ends with a hint to create
            // the transfer on the other PC.
            if (transfers.Count == 0)
            {
                ImportResultText = "In diesem Ordner liegt keine gültige TreiberPilot-Übertragung. "
                                   + "Erstelle sie auf dem zweiten PC mit „Auf USB übertragen …“.";
                return;
            }

            // The newest transfer wins by Manifest.CreatedAt. When times are equal, the stable
            // sort keeps the order from FindTransfersAsync and the first one is taken.
            var transfer = transfers.OrderByDescending(t => t.Manifest.CreatedAt).First();
            ProgressText = "Pakete werden übernommen und Prüfsummen verglichen …";
            var progress = new Progress<BackupProgress>(p => ProgressText = p.Stage);
            // Returns one entry per package in the transfer. An entry without a PackagePath is
            // still listed but is never verified.
            var packages = await _offline.ImportTransferAsync(transfer, progress, ct);

            // ein erkanntes Paket gilt nur als verifiziert, wenn noch ein passendes Gerät da ist
            var inventory = await _drivers.RefreshAsync(ct);
            foreach (var package in packages)
            {
                // Verification needs both a package file and a matching present device; otherwise
                // the item stays unverified.
                var target = FindTarget(package.Item, inventory.Entries);
                var item = new OfflineImportItemViewModel(package, target, this);
                ImportedPackages.Add(item);
                if (package.PackagePath is not null && target is not null)
                {
                    ProgressText = $"Wird geprüft: {package.Item.DeviceName} …";
                    item.SetVerification(await _offline.VerifyImportedAsync(package, target.Device, ct));
                }
            }

            HasImportedPackages = ImportedPackages.Count > 0;
            // Example: three transfers in the folder add the note that the newest was used; with
            // one transfer the note is empty.
            var newest = transfers.Count > 1
                ? $" Im Ordner lagen {transfers.Count} Übertragungen – übernommen wurde die neueste."
                : "";
            // The count of verified items is compared with all packages. Example: 3 packages, one
            // without a matching device, give "2 von 3 Paketen geprüft und bereit" if both
            // remaining checks pass.
            ImportResultText = $"Übertragung vom {transfer.Manifest.CreatedAt.ToLocalTime():g} für „{transfer.Manifest.PcLabel}“: "
                               + $"{ImportedPackages.Count(i => i.IsVerified)} von {packages.Count} Paketen geprüft und bereit.{newest}";
        }, ex => ImportResultText = "Die Übertragung konnte nicht übernommen werden: " + ex.Message);

        // Runs after RunAsync whatever the outcome, so the install commands of the new items are
        // evaluated against the final busy state.
        NotifyItems();
    }

    /// <summary>Passendes aktuelles Gerät: per Geräte-ID, sonst per Hardware-ID.</summary>
    internal static DriverEntry? FindTarget(OfflineTransferItem item,
                                            IReadOnlyList<DriverEntry> entries)
    {
        // Only devices present on this PC can be targets. The list is built once so both lookups
        // search the same entries.
        var present = entries.Where(e => e.Device.IsPresent).ToList();
        // An exact device instance ID match (ignoring case) wins. Otherwise the first present
        // device whose hardware IDs contain the package's hardware ID is used, for example when
        // the instance ID differs on this PC.
        return present.FirstOrDefault(e => string.Equals(
                   e.Device.DeviceInstanceId, item.DeviceInstanceId, StringComparison.OrdinalIgnoreCase))
               ?? present.FirstOrDefault(e => e.Device.HardwareIds.Contains(
                   item.HardwareId, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Installs one imported package on its matched device after a confirmation, then saves the
    /// result to the history.
    /// </summary>
    internal async Task InstallAsync(OfflineImportItemViewModel item)
    {
        // Relies on the item having a target and a package path; the null-forgiving operators here
        // do no check of their own.
        var target = item.Target!;
        var candidate = item.Package.Item.ToCandidate();
        if (!_dialogs.Confirm(
            "Treiber installieren",
            $"TreiberPilot installiert den Treiber {item.VersionText} für „{target.Device.DeviceName}“.\n\n"
            + $"Installiert: {target.Driver?.Version ?? "kein Treiber"}\n"
            + $"Neu: {candidate.Version}\n"
            + $"Quelle: {candidate.Source} (per USB übertragen)\n\n"
            + "Vorher prüft der Installationsdienst das Paket erneut, sichert den bisherigen Treiber und "
            + "versucht, einen Wiederherstellungspunkt anzulegen. Windows kann den Treiber auch für weitere "
            + "gleiche Geräte in diesem PC übernehmen. Der PC wird nicht automatisch neu gestartet.\n\n"
            + "Jetzt installieren?"))
            return;

        // IsBusy is set directly instead of through RunAsync, so no token source exists and the
        // call below runs with CancellationToken.None and cannot be cancelled.
        IsBusy = true;
        ProgressText = "Auftrag wird an den Installationsdienst übergeben …";
        InstallationResult result;
        try
        {
            result = await _installer.InstallAsync(
                new InstallationRequest(item.Package.PackagePath!, target.Device.DeviceInstanceId,
                    target.Device.DeviceName, candidate),
                new Progress<string>(stage => ProgressText = stage), CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installation aus der Übertragung fehlgeschlagen.");
            result = new InstallationResult(OperationOutcome.Failed, null, RestartRequirement.NotRequired,
                DeviceStatus.Unknown, null, "Die Installation konnte nicht ausgeführt werden. Details stehen im Protokoll.");
        }
        finally
        {
            // Busy state and progress are reset before the result is shown and the history is
            // written, which enables the other commands again.
            IsBusy = false;
            ProgressText = string.Empty;
        }

        item.SetInstallResult(result);
        try
        {
            // The source gets OfflineSourcePrefix so offline installs can be told apart in the
            // history. Both the old and the new version and the package hash are stored.
            await _history.SaveAsync(new InstallationRecord(
                target.Device.DeviceInstanceId, target.Device.DeviceName,
                OfflineSourcePrefix + candidate.Source,
                candidate.HardwareId, target.Driver?.Version, candidate.Version,
                result.InstalledVersion, result.Outcome, result.Restart, result.WindowsExitCode,
                result.Message, candidate.Sha256, result.BackupPath, result.BackupMessage,
                result.RestorePointMessage, result.LogPath, DateTimeOffset.UtcNow), CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Verlauf konnte nicht gespeichert werden.");
        }

        NotifyItems();
    }

    /// <summary>Alle Kommandos mit IsBusy-Bedingung neu auswerten.</summary>
    private void NotifyItems()
    {
        // Item commands are not tied to this view model's generated notifications, so they are
        // re-evaluated here by hand.
        foreach (var item in ImportedPackages) item.InstallCommand.NotifyCanExecuteChanged();
        foreach (var item in ReportDevices) item.DownloadCommand.NotifyCanExecuteChanged();
        NotifyTransfer();
    }

    private void NotifyTransfer()
    {
        // ReadyPackageCount and ReadyPackagesText are computed properties, so their change events
        // are raised here explicitly, together with the transfer command that depends on them.
        OnPropertyChanged(nameof(ReadyPackageCount));
        OnPropertyChanged(nameof(ReadyPackagesText));
        CreateTransferCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Generated hook for IsBusy: every busy change re-evaluates item commands and the transfer
    /// state.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyItems();

    /// <summary>
    /// Item commands may depend on service availability, so they are re-evaluated when it changes.
    /// </summary>
    partial void OnServiceAvailableChanged(bool value) => NotifyItems();

    // ---- Online suchen ----

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task OpenReportAsync()
    {
        // Berichtsöffnung ist Pro
        if (!IsOfflineLicensed())
        {
            IsProLocked = true;
            ReportError = ProLockText;
            return;
        }

        // The file is chosen before RunAsync, so closing the dialog changes nothing.
        var reportFile = _dialogs.SelectFile("Hardwarebericht öffnen", ReportFilter);
        if (reportFile is null) return;

        await RunAsync("Hardwarebericht wird gelesen …", async ct =>
        {
            var loaded = await _offline.LoadReportAsync(reportFile, ct);
            // Earlier search and transfer results are cleared before Report is assigned. Assigning
            // Report updates HasReport, the report texts and SearchOnlineCommand.
            ReportError = loaded.Error;
            ReportDevices.Clear();
            HasSearched = false;
            SearchResultText = null;
            TransferResultText = null;
            Report = loaded.Report;
            if (loaded.Report is null)
            {
                HasReportDevices = false;
                return;
            }

            // The loop pairs by index, so it relies on ToDevices returning one device per report
            // device in the same order.
            var devices = _offline.ToDevices(loaded.Report);
            for (var i = 0; i < devices.Count; i++)
            {
                if (!IsProblem(loaded.Report.Devices[i])) continue; // nur Geräte ohne passenden Treiber
                ReportDevices.Add(CreateDeviceItem(devices[i], loaded.Report.Devices[i]));
            }

            HasReportDevices = ReportDevices.Count > 0;
        }, ex => ReportError = "Der Bericht konnte nicht gelesen werden: " + ex.Message);

        // The device list was replaced, so the ready count and the transfer command are
        // recalculated.
        NotifyTransfer();
    }

    private OfflineDeviceItemViewModel CreateDeviceItem(HardwareDevice device, ReportDevice reportDevice)
        => new(device, reportDevice, _manufacturers.ResolveDevice(device), this);

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchOnlineAsync()
    {
        // CanSearch requires a report, so it is not null here.
        var report = Report!;
        // The confirmation lists every queried source with its own description of the data it
        // sends.
        var names = string.Join(Environment.NewLine, _sources.Select(s => "• " + s.SourceName + ": " + s.DataTransferDescription));
        if (!_dialogs.Confirm(
            "Online nach Treibern suchen",
            $"TreiberPilot sucht Treiber für „{report.PcLabel}“ und fragt dafür diese Quellen ab:"
            + $"{Environment.NewLine}{Environment.NewLine}{names}{Environment.NewLine}{Environment.NewLine}"
            + "Übertragen werden die Angaben aus dem Bericht, nicht die dieses PCs. Es werden keine persönlichen Daten übertragen, "
            + "und es wird nichts heruntergeladen oder installiert."
            + $"{Environment.NewLine}{Environment.NewLine}Jetzt suchen?"))
            return;

        await RunAsync("Quellen werden abgefragt …", async ct =>
        {
            var devices = _offline.ToDevices(report);
            // Keyed by device ID, ignoring case, so offers from several sources for the same
            // device end up in one list.
            var offers = new Dictionary<string, List<DriverCandidate>>(StringComparer.OrdinalIgnoreCase);
            var messages = new List<string>();

            foreach (var source in _sources)
            {
                ProgressText = $"Wird abgefragt: {source.SourceName} …";
                try
                {
                    var result = await source.SearchAsync(devices, ct);
                    // These states add a message to the summary, but any candidates in the result
                    // are still merged below.
                    if (result.State is DriverSourceState.Failed or DriverSourceState.Unavailable or DriverSourceState.TimedOut or DriverSourceState.NotApplicable)
                        messages.Add($"{source.SourceName}: {result.Message}");
                    foreach (var (id, found) in result.CandidatesByDevice)
                    {
                        // A list is created on the first offer for a device and reused for later
                        // sources.
                        if (!offers.TryGetValue(id, out var list)) offers[id] = list = [];
                        // nur herunterladbare Angebote – ohne Adresse ist es nur ein Verweis
                        list.AddRange(found.Where(c => c.DownloadUri is not null));
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Quelle {Source} fehlgeschlagen.", source.SourceName);
                    messages.Add($"{source.SourceName}: nicht erreichbar.");
                }
            }

            // Geräte mit Angebot oder Problem – mit Angebot zuerst, dann nach Name
            ReportDevices.Clear();
            for (var i = 0; i < devices.Count; i++)
            {
                // Versions are compared numerically, so "1.2.10" beats "1.2.9". A version that
                // cannot be parsed becomes 0.0 and loses to every version that can. An empty list
                // gives null.
                var best = offers.TryGetValue(devices[i].Id, out var list)
                    ? list.OrderByDescending(c => ParseVersion(c.Version)).FirstOrDefault()
                    : null;
                // Items are created anew, so devices without an offer stay listed only if the
                // report marks them as problems.
                if (best is null && !IsProblem(report.Devices[i])) continue;
                var item = CreateDeviceItem(devices[i], report.Devices[i]);
                item.Offer = best;
                ReportDevices.Add(item);
            }
            // false sorts before true, so devices with an offer come first, then names in
            // current-culture order. The collection is then cleared and filled again in that
            // order.
            var sorted = ReportDevices.OrderBy(d => d.Offer is null).ThenBy(d => d.Name, StringComparer.CurrentCulture).ToList();
            ReportDevices.Clear();
            foreach (var d in sorted) ReportDevices.Add(d);

            HasReportDevices = ReportDevices.Count > 0;
            HasSearched = true;
            var withOffer = ReportDevices.Count(d => d.Offer is not null);
            // Example: two devices with an offer and one failed source give "2 Geräte mit
            // Angebot." followed by that source's message.
            SearchResultText = (withOffer switch
            {
                0 => "Keine Angebote gefunden.",
                1 => "1 Gerät mit Angebot.",
                _ => $"{withOffer} Geräte mit Angebot."
            }) + (messages.Count > 0 ? " " + string.Join(" ", messages) : "");
        }, ex => SearchResultText = "Die Suche ist fehlgeschlagen: " + ex.Message);

        NotifyItems();
    }

    /// <summary>
    /// Also false when every source was filtered out, so no empty search can start.
    /// </summary>
    private bool CanSearch() => !IsBusy && Report is not null && _sources.Count > 0;

    private static Version ParseVersion(string version)
        => Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0);

    /// <summary>
    /// Downloads and checks the offer of one device item; the item receives the result, and the
    /// ready count is recalculated at the end.
    /// </summary>
    internal async Task DownloadAsync(OfflineDeviceItemViewModel item)
    {
        var candidate = item.Offer!;
        // The size is shown only when the offer reports one. Example: a known byte count gives
        // "ca. " plus the formatted size.
        var size = candidate.DownloadSizeBytes is { } bytes
            ? "ca. " + ScanFindingItemViewModel.FormatSize(bytes)
            : "wird beim Download ermittelt";
        if (!_dialogs.Confirm(
            "Treiber herunterladen und prüfen",
            $"TreiberPilot lädt den Treiber {item.OfferText} für „{item.Name}“ ({ReportPcText}) herunter und prüft ihn.\n\n"
            + $"Quelle: {candidate.Source} ({candidate.DownloadUri!.Host})\n"
            + $"Größe: {size}\n"
            + $"Ziel: {_paths.DownloadsDirectory}\n\n"
            + "Das Paket wird dabei weder ausgeführt noch installiert. Besteht es die Prüfung nicht, wird es sofort gelöscht. "
            + "Auf dem Ziel-PC wird es nach der Übertragung erneut geprüft.\n\n"
            + "Jetzt herunterladen?"))
            return;

        // The item is marked as downloading before the run starts. Expected failures still end in
        // SetDownloadResult through the error branch, a cancel through the check after the run.
        item.BeginDownload();
        await RunAsync($"Wird heruntergeladen: {item.Name} …", async ct =>
        {
            // Byte counts are shown only when the total is known and the stage starts with "Wird
            // heruntergeladen"; every other stage shows only its name.
            var progress = new Progress<DownloadProgress>(p =>
                ProgressText = p.TotalBytes is { } total && p.Stage.StartsWith("Wird heruntergeladen", StringComparison.Ordinal)
                    ? $"{item.Name}: {p.Stage} {ScanFindingItemViewModel.FormatSize(p.BytesReceived)} von {ScanFindingItemViewModel.FormatSize(total)}"
                    : $"{item.Name}: {p.Stage}");
            // Cancellation goes through the token from RunAsync, so Cancel stops a running
            // download.
            var result = await _downloads.DownloadAsync(candidate, item.Device, progress, ct);
            item.SetDownloadResult(result);
        }, ex => item.SetDownloadResult(new DownloadResult(OperationOutcome.Failed, null, 0, null, null,
            "Der Download ist fehlgeschlagen: " + ex.Message)));
        // A cancel while the download still waits its turn ends the run without a result.
        if (item.IsDownloading)
            item.SetDownloadResult(new DownloadResult(OperationOutcome.Cancelled, null, 0, null, null));
        // A successful download may give the item a PackagePath, which changes the ready count and
        // the transfer command.
        NotifyTransfer();
    }

    // ---- Übertragung erstellen ----

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private async Task CreateTransferAsync()
    {
        // The folder is chosen before RunAsync, so closing the dialog changes nothing.
        var folder = _dialogs.SelectFolder("Ziel für die Übertragung wählen (z. B. USB-Stick)");
        if (folder is null) return;

        var report = Report!;
        // Takes a snapshot of the items that have a downloaded package before the run; only these
        // go into the transfer.
        var packages = ReportDevices
            .Where(d => d.PackagePath is not null)
            .Select(d => new OfflinePackage(d.PackagePath!, d.Offer, d.ReportDevice))
            .ToList();

        await RunAsync("Pakete werden übertragen …", async ct =>
        {
            // Shows "Stage (done von total)" when a total is known, otherwise only the stage.
            var progress = new Progress<BackupProgress>(p =>
                ProgressText = p.Total > 0 ? $"{p.Stage} ({p.Done} von {p.Total})" : p.Stage);
            var result = await _offline.CreateTransferAsync(report, packages, folder, progress, ct);
            // Every outcome other than success or partial success, including failure and
            // cancellation, shows the problem badge.
            TransferBadge = result.Outcome switch
            {
                OperationOutcome.Succeeded => new StatusBadgeViewModel("Ok", "Übertragen"),
                OperationOutcome.PartiallySucceeded => new StatusBadgeViewModel("Check", "Teilweise"),
                _ => new StatusBadgeViewModel("Problem", "Nicht übertragen")
            };
            // The folder and a next-step hint are added only when the service reports a set
            // directory.
            TransferResultText = result.Message
                + (result.SetDirectory is { } setDirectory
                    ? $" Ordner: {setDirectory}. Auf dem Ziel-PC: Offline-Modus → „Übertragung einspielen …“."
                    : "");
        }, ex =>
        {
            TransferBadge = new StatusBadgeViewModel("Problem", "Fehlgeschlagen");
            TransferResultText = "Die Übertragung ist fehlgeschlagen: " + ex.Message;
        });
    }

    /// <summary>
    /// Needs an idle state, a loaded report and at least one item with a package.
    /// </summary>
    private bool CanTransfer() => !IsBusy && Report is not null && ReadyPackageCount > 0;

    [RelayCommand]
    private void OpenLink(Uri? uri)
    {
        // A null link is ignored.
        if (uri is not null) _dialogs.OpenWebPage(uri);
    }

    /// <summary>
    /// Gives the busy state to the item view models, which are constructed with this instance.
    /// </summary>
    internal bool CanRun => !IsBusy;

    /// <summary>
    /// Shared wrapper for long steps: it sets the busy state, creates the token source that Cancel
    /// uses, and always resets both at the end.
    /// </summary>
    private async Task RunAsync(string stage, Func<CancellationToken, Task> run, Action<Exception> onError)
    {
        IsBusy = true;
        ProgressText = stage;
        _cts = new CancellationTokenSource();
        try
        {
            await run(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            ProgressText = string.Empty;
        }
        // nur erwartbare Fehlerfälle im Status zeigen
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or HttpRequestException)
        {
            _logger.LogWarning(ex, "Offline-Vorgang fehlgeschlagen: {Stage}", stage);
            onError(ex);
        }
        finally
        {
            // The token source is disposed and cleared so that a later Cancel does not reach a
            // finished run.
            _cts.Dispose();
            _cts = null;
            IsBusy = false;
            ProgressText = string.Empty;
        }
    }
}
