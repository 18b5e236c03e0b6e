/*
 * Runs the driver scan page: it starts a scan through the scan service with progress reporting and
 * cancellation, then turns the resulting ScanResult into counters, a sorted list of
 * recommendations, a list of other findings that need attention, source statuses and manufacturer
 * support links. After every scan and on each navigation it reloads the recent scan history. It
 * switches online search through the settings service and follows SettingsChanged raised
 * elsewhere. As the install host for recommendation items it counts running installations, blocks
 * new scans while any run, and shows a result banner. The field _shown holds the displayed result
 * and decides whether the source list follows the settings or the last scan.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

public sealed partial class DriverScanViewModel : PageViewModel, IDisposable, IInstallHost
{
    /// <summary>
    /// One shared instance that both ShowConfiguredSources and ShowSources put first, so the local
    /// driver store is listed ahead of the online sources in either case.
    /// </summary>
    private static readonly SourceItemViewModel LocalSource = new(
        "Windows-Treiberspeicher", "Immer aktiv", "Ok",
        "Treiber, die bereits auf diesem PC liegen.",
        "nichts – funktioniert ohne Internet.");

    private readonly IDriverScanService _scan;
    private readonly IScanHistoryRepository _history;
    private readonly IDriverDownloadService _downloads;
    private readonly IAppPaths _paths;
    private readonly INavigationService _navigation;
    private readonly DeviceDetailsViewModel _details;
    private readonly ISettingsService _settings;
    private readonly IReadOnlyList<IDriverSource> _sources;
    private readonly IManufacturerSourceResolver _manufacturers;
    private readonly ISystemInformationService _system;
    private readonly IDialogService _dialogs;
    private readonly ILogger<DriverScanViewModel> _logger;
    private readonly IDriverInstallationService? _installer;
    private readonly IInstallationHistoryRepository? _installHistory;
    private readonly ILicenseService? _license;

    /// <summary>
    /// Set only while a scan runs: ScanAsync creates it and its finally block disposes it and sets
    /// it back to null, so Cancel does nothing once the scan has ended.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Counts installations reported through IInstallHost, so IsInstalling stays true until the
    /// last of several parallel installations has finished.
    /// </summary>
    private int _runningInstallations;
    /// <summary>
    /// The result Apply last displayed. It stays null until the first result, and while it is null
    /// the source list follows the settings.
    /// </summary>
    private ScanResult? _shown;
    private bool _startOnActivation;
    private string? _systemManufacturer;

    /// <summary>
    /// Refreshes the can-execute state of Scan and Cancel. ShowIntro also depends on this value but
    /// is raised by hand in ScanAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CancelCommand))]
    private bool _isScanning;

    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _limitationMessage;

    /// <summary>
    /// ShowIntro is computed from this flag, so the intro hides as soon as a result has been
    /// applied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowIntro))]
    private bool _hasResult;

    public bool ShowIntro => !HasResult && !IsScanning;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _deviceCount = "–";
    [ObservableProperty] private string _updateCount = "–";
    [ObservableProperty] private string _currentCount = "–";
    [ObservableProperty] private string _problemCount = "–";
    [ObservableProperty] private string _checkCount = "–";

    public ObservableCollection<ScanFindingItemViewModel> Recommendations { get; } = [];
    public ObservableCollection<ScanFindingItemViewModel> Attention { get; } = [];
    public ObservableCollection<ScanHistoryItemViewModel> History { get; } = [];

    [ObservableProperty] private bool _hasRecommendations;
    [ObservableProperty] private string _noRecommendationsText = "";
    [ObservableProperty] private bool _hasHistory;
    /// <summary>
    /// A change re-evaluates both online-search commands, which makes exactly one of them usable at
    /// a time once sources exist.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineStatusText))]
    [NotifyCanExecuteChangedFor(nameof(EnableOnlineSearchCommand), nameof(DisableOnlineSearchCommand))]
    private bool _onlineSearchEnabled;

    public string OnlineStatusText => OnlineSearchEnabled
        ? "Die Online-Suche ist eingeschaltet. Beim Scan fragt TreiberPilot die folgenden Quellen ab – es wird nichts heruntergeladen oder installiert."
        : "Die Online-Suche ist ausgeschaltet. Der Scan prüft nur die Treiber, die bereits auf diesem PC liegen. Eingeschaltet fragt TreiberPilot diese Quellen ab:";

    public ObservableCollection<SourceItemViewModel> Sources { get; } = [];
    [ObservableProperty] private bool _hasManufacturerLinks;
    public ObservableCollection<ManufacturerLinkViewModel> ManufacturerLinks { get; } = [];

    public DriverScanViewModel(
        IDriverScanService scan,
        IScanHistoryRepository history,
        INavigationService navigation,
        DeviceDetailsViewModel details,
        ISettingsService settings,
        IEnumerable<IDriverSource> sources,
        IManufacturerSourceResolver manufacturers,
        ISystemInformationService system,
        IDialogService dialogs,
        IDriverDownloadService downloads,
        IAppPaths paths,
        ILogger<DriverScanViewModel> logger,
        IDriverInstallationService? installer = null,
        IInstallationHistoryRepository? installHistory = null,
        ILicenseService? license = null)
    {
        _license = license;
        _installer = installer;
        _installHistory = installHistory;
        _downloads = downloads;
        _paths = paths;
        _scan = scan;
        _history = history;
        _navigation = navigation;
        _details = details;
        _settings = settings;
        // The sources are copied into a list once, because CanEnableOnline reads Count and the
        // source list is enumerated repeatedly.
        _sources = sources.ToList();
        _manufacturers = manufacturers;
        _system = system;
        _dialogs = dialogs;
        _logger = logger;
        // Keeps OnlineSearchEnabled in step when the setting is changed somewhere else; Dispose
        // removes this handler again.
        _settings.SettingsChanged += OnSettingsChanged;
    }

    public override string Title => "Treiberscan";

    [RelayCommand(CanExecute = nameof(CanEnableOnline))]
    private async Task EnableOnlineSearchAsync()
    {
        // Builds one bullet line per source from its name and its data-transfer description, so
        // the confirmation lists exactly what will be queried.
        string sourceList = string.Join(Environment.NewLine,
            _sources.Select(s => "• " + s.SourceName + ": " + s.DataTransferDescription));
        string message = "Beim Treiberscan fragt TreiberPilot dann diese Quellen ab:" + Environment.NewLine + Environment.NewLine
                         + sourceList + Environment.NewLine + Environment.NewLine
                         + "Es werden keine persönlichen Daten übertragen, und es wird nichts heruntergeladen oder installiert. "
                         + "Du kannst die Online-Suche jederzeit wieder ausschalten (hier oder in den Einstellungen)." + Environment.NewLine + Environment.NewLine
                         + "Online-Suche jetzt einschalten?";
        // If the user declines, nothing is saved and the flag stays off.
        if (!_dialogs.Confirm("Online-Treibersuche einschalten", message)) return;
        await SaveOnlineAsync(true);
    }

    /// <summary>
    /// With no online sources registered, enabling is never possible, whatever the current flag.
    /// </summary>
    private bool CanEnableOnline() => !OnlineSearchEnabled && _sources.Count > 0;

    [RelayCommand(CanExecute = nameof(OnlineSearchEnabled))]
    private Task DisableOnlineSearchAsync() => SaveOnlineAsync(false);

    [RelayCommand]
    private void OpenLink(Uri? uri)
    {
        if (uri is not null) _dialogs.OpenWebPage(uri);
    }

    private async Task SaveOnlineAsync(bool enabled)
    {
        try
        {
            // Loads the current settings and saves a copy that differs only in
            // AllowOnlineDriverSearch, so every other setting is kept.
            AppSettings current = await _settings.LoadAsync(CancellationToken.None);
            await _settings.SaveAsync(current with { AllowOnlineDriverSearch = enabled }, CancellationToken.None);
            OnlineSearchEnabled = enabled;
            // Solange noch kein Scan oben steht, zeigt die Hilfskarte ohnehin die Quellen,
            // die ein Scan abfragen würde – und die müssen der Einstellung folgen.
            if (_shown is null || !_shown.SourceStatuses.Any()) ShowConfiguredSources();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Einstellung zur Online-Suche konnte nicht gespeichert werden.");
            ErrorMessage = "Die Einstellung konnte nicht gespeichert werden. Details stehen im Protokoll.";
        }
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        // Returns early when the flag already matches. This skips redundant rebuilds, including
        // the case where this page saved the value itself.
        if (OnlineSearchEnabled == settings.AllowOnlineDriverSearch) return;
        OnlineSearchEnabled = settings.AllowOnlineDriverSearch;
        // Ein Ergebnis zeigt, was bei diesem Scan wirklich abgefragt wurde – der bleibt
        // unverändert. Solange noch kein Scan steht, folgt die Hilfskarte der Einstellung.
        if (_shown is null) ShowConfiguredSources();
    }

    /// <summary>Was ein Scan abfragen würde – solange noch kein Scan das Gegenteil bewiesen hat.</summary>
    private void ShowConfiguredSources()
    {
        // The list is cleared and fully rebuilt, so repeated calls never duplicate entries.
        Sources.Clear();
        Sources.Add(LocalSource);
        foreach (IDriverSource source in _sources)
        {
            // When online search is on, each source is shown as ready for the next scan. When it
            // is off, the label and kind are those ScanStatusText gives for
            // DriverSourceState.Disabled.
            Sources.Add(new SourceItemViewModel(
                source.SourceName,
                OnlineSearchEnabled ? "Bereit" : ScanStatusText.SourceLabel(DriverSourceState.Disabled),
                OnlineSearchEnabled ? "Neutral" : ScanStatusText.SourceKind(DriverSourceState.Disabled),
                OnlineSearchEnabled ? "Wird beim nächsten Scan abgefragt." : "Nicht abgefragt.",
                source.DataTransferDescription));
        }
    }

    private void ShowSources(ScanResult result)
    {
        // A result without any source status is shown like the configured sources, which is why
        // SaveOnlineAsync also refreshes in that case.
        if (result.SourceStatuses.Count == 0)
        {
            ShowConfiguredSources();
            return;
        }
        Sources.Clear();
        Sources.Add(LocalSource);
        foreach (DriverSourceStatus status in result.SourceStatuses)
        {
            // Looks up the data-transfer text by matching source name. A status whose name matches
            // no registered source gets an empty detail.
            string detail = _sources.FirstOrDefault(s => s.SourceName == status.SourceName)?.DataTransferDescription ?? "";
            Sources.Add(new SourceItemViewModel(
                status.SourceName,
                ScanStatusText.SourceLabel(status.State),
                ScanStatusText.SourceKind(status.State),
                status.Message,
                detail));
        }
    }

    /// <summary>Die Herstellerseiten sind IMMER die eigentliche Anlaufstelle: sie sind die einzige
    /// Quelle für BIOS, Chipsatz und viele herstellereigene Treiber und brauchen nie eine Anmeldung.</summary>
    private void ShowManufacturerLinks(IEnumerable<HardwareDevice> devices)
    {
        // The link list is built first and then copied into ManufacturerLinks, so the bound
        // collection is replaced in one pass.
        var links = new List<ManufacturerLinkViewModel>();
        // The PC's own manufacturer comes first and is marked as such. It is skipped when the
        // resolver finds nothing, for example while _systemManufacturer is still null.
        ManufacturerSourceMetadata? system = _manufacturers.ResolveSystem(_systemManufacturer);
        if (system is not null)
            links.Add(new ManufacturerLinkViewModel(system.Manufacturer + " (Hersteller deines PCs)", system.SupportUri, system.Note));

        // Only present devices count. Resolver results of null are dropped, along with
        // manufacturers that have an automatic lookup. One entry is kept per manufacturer, sorted
        // by name without regard to case.
        foreach (ManufacturerSourceMetadata source in devices
                     .Where(d => d.IsPresent)
                     .Select(_manufacturers.ResolveDevice)
                     .OfType<ManufacturerSourceMetadata>()
                     .Where(m => !m.HasAutomaticLookup)
                     .DistinctBy(m => m.Manufacturer)
                     .OrderBy(m => m.Manufacturer, StringComparer.CurrentCultureIgnoreCase))
        {
            // Skips a device manufacturer whose support URI is already listed, for example when it
            // is the same page as the system manufacturer's.
            if (links.All(l => l.SupportUri != source.SupportUri))
                links.Add(new ManufacturerLinkViewModel(source.Manufacturer, source.SupportUri, source.Note));
        }

        ManufacturerLinks.Clear();
        foreach (ManufacturerLinkViewModel link in links) ManufacturerLinks.Add(link);
        HasManufacturerLinks = ManufacturerLinks.Count > 0;
    }

    /// <summary>Merkt sich, dass bei der nächsten Anzeige ein Scan starten soll (Tray-„Jetzt suchen").</summary>
    public void StartOnNextActivation() => _startOnActivation = true;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // ShowIntro has no change notification tied to IsScanning, so it is raised by hand here
        // and again in the finally block.
        IsScanning = true;
        OnPropertyChanged(nameof(ShowIntro));
        ErrorMessage = null;
        ProgressValue = 0;
        ProgressText = "Scan wird vorbereitet …";
        // A fresh token source for each scan. Cancel reaches the running scan through this field.
        _scanCts = new CancellationTokenSource();
        // Progress<T> posts its callbacks to the synchronization context current when it is
        // created, so these property updates run on the thread that started the scan.
        var progress = new Progress<ScanProgress>(p =>
        {
            ProgressText = p.Step;
            // Converts the fraction to a percentage and keeps it within the bar's range: 0.42
            // gives 42, 1.2 gives 100 and -0.1 gives 0.
            ProgressValue = Math.Clamp(p.Fraction * 100, 0, 100);
        });
        try
        {
            ScanResult result = await _scan.ScanAsync(progress, _scanCts.Token);
            Apply(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error: the message and progress text are cleared
            // and the previous result stays on screen.
            ErrorMessage = null;
            ProgressText = "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Treiberscan in der Oberfläche fehlgeschlagen.");
            // Messages from TreiberPilotException are shown as they are. Any other exception shows
            // a generic text and the details go to the log.
            ErrorMessage = ex is TreiberPilotException ? ex.Message : "Der Treiberscan ist fehlgeschlagen. Details stehen im Protokoll.";
        }
        finally
        {
            _scanCts.Dispose();
            _scanCts = null;
            IsScanning = false;
            OnPropertyChanged(nameof(ShowIntro));
            // The history is reloaded after every scan, including failed or cancelled ones, and is
            // not tied to the disposed token.
            await LoadHistoryAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// A scan can start only when none is running and no installation from the recommendations is
    /// in progress.
    /// </summary>
    private bool CanScan() => !IsScanning && !IsInstalling;

    /// <summary>
    /// Eine Installation läuft aus dem Scan heraus. Solange sie läuft, startet kein neuer Scan:
    /// Scan und Installation an derselben Geräteliste wären widersprüchlich und würden möglicherweise
    /// gleichzeitig den von Windows freigegebenen Neustart aufbereiten.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isInstalling;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInstallBanner))]
    private string? _installBannerText;

    [ObservableProperty] private string _installBannerTitle = "";
    /// <summary>Warnung/Erfolg/Fehler für den Hinweis zum Installationsergebnis (siehe <see cref="InstallResultText"/>).</summary>
    [ObservableProperty] private string _installBannerKind = "Neutral";
    /// <summary>true, wenn Windows einen Neustart empfohlen hat: Der neue Treiber ist dann erst nach dem Neustart aktiv.</summary>
    [ObservableProperty] private bool _restartRequired;

    /// <summary>
    /// The banner is visible exactly while InstallBannerText is non-null, so dismissing it only
    /// needs to clear the text.
    /// </summary>
    public bool HasInstallBanner => InstallBannerText is not null;

    [RelayCommand]
    private void DismissInstallBanner() => InstallBannerText = null;

    IDriverInstallationService? IInstallHost.Installer => _installer;

    /// <summary>
    /// Returns null when no license service is present or the install feature is enabled. Otherwise
    /// it returns the locked-feature text with a pointer to the manufacturer page.
    /// </summary>
    string? IInstallHost.ProLockReason
    {
        get
        {
            if (_license is not null && !_license.IsEnabled(ProFeature.DriverInstall))
                return ProFeatures.LockedMessage(ProFeature.DriverInstall)
                       + " Die Herstellerseite kannst du jederzeit öffnen und den Treiber dort selbst laden.";
            return null;
        }
    }

    /// <summary>
    /// Must be paired with InstallationFinishedAsync. Each start raises the count and blocks new
    /// scans through IsInstalling.
    /// </summary>
    void IInstallHost.InstallationStarted()
    {
        _runningInstallations++;
        IsInstalling = true;
    }

    async Task IInstallHost.InstallationFinishedAsync(ScanFindingItemViewModel item, InstallationResult result)
    {
        // The count never drops below zero, so an extra finish report cannot leave it at -1 while
        // another installation is still running.
        _runningInstallations = Math.Max(0, _runningInstallations - 1);
        IsInstalling = _runningInstallations > 0;
        // Ohne Neustart bzw. bei Abbruch verlöscht der Hinweis wieder.
        RestartRequired = result.Outcome is OperationOutcome.Succeeded or OperationOutcome.Unknown
                          && result.Restart == RestartRequirement.Required;
        // The banner's kind, title and text are all replaced on each finished installation, so
        // only the latest result is shown.
        InstallBannerKind = InstallResultText.Kind(result.Outcome);
        // Any outcome other than Succeeded, Unknown or Cancelled is titled as failed.
        InstallBannerTitle = result.Outcome switch
        {
            OperationOutcome.Succeeded => "„" + item.Name + "“: Treiber installiert",
            OperationOutcome.Unknown => "„" + item.Name + "“: Installation mit Hinweis",
            OperationOutcome.Cancelled => "„" + item.Name + "“: Installation abgebrochen",
            _ => "„" + item.Name + "“: Installation fehlgeschlagen",
        };
        // The restart note is added only when RestartRequired was set just above. Every banner
        // ends by suggesting a new scan.
        InstallBannerText = result.Message
            + (RestartRequired ? " Starte den PC neu, damit der neue Treiber aktiv wird – TreiberPilot startet nicht selbst neu." : "")
            + " Ein neuer Scan zeigt den aktuellen Stand.";

        // Die Zähler werden nur angepasst, wenn die Installation wirklich ein neueres
        // Treiberpaket hinterlegt hat – ein fehlgeschlagener Versuch misst den Zustand nicht neu.
        if (result.Outcome == OperationOutcome.Succeeded)
        {
            // Only a plain success moves the counters; Unknown leaves them alone. For
            // example, "5" updates and "10" current become "4" and "11". A count still shown as
            // "–" stays "–".
            UpdateCount = AddToCount(UpdateCount, -1);
            // AddToCount floors at zero, so a shown "0" current count stays usable and an update
            // count of "0" never becomes negative.
            CurrentCount = AddToCount(CurrentCount, +1);
            // This mirrors the ProblemCount formula in Apply, which adds Missing and
            // Error.
            if (item.Finding.Status is DriverStatus.Missing or DriverStatus.Error)
                ProblemCount = AddToCount(ProblemCount, -1);
        }

        // A record is written only when a history repository exists and the finding had a
        // candidate driver. If saving fails, only a warning is logged and the banner stays as it
        // is.
        if (_installHistory is not null && item.Finding.Candidate is { } candidate)
        {
            try
            {
                await _installHistory.SaveAsync(new InstallationRecord(
                    item.Finding.Device.DeviceInstanceId, item.Name,
                    candidate.Source, candidate.HardwareId,
                    item.Finding.InstalledDriver?.Version, candidate.Version,
                    result.InstalledVersion,
                    result.Outcome, result.Restart, result.WindowsExitCode, result.Message,
                    result.Verification?.Sha256, result.BackupPath, result.BackupMessage,
                    result.RestorePointMessage, result.LogPath, DateTimeOffset.UtcNow),
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Installationsverlauf konnte nicht gespeichert werden.");
            }
        }
    }

    [RelayCommand(CanExecute = nameof(IsScanning))]
    private void Cancel()
    {
        // Only updates the text and signals the token. The progress text is cleared once ScanAsync
        // catches the cancellation.
        ProgressText = "Scan wird abgebrochen …";
        _scanCts?.Cancel();
    }

    [RelayCommand]
    private Task OpenDetailsAsync(ScanFindingItemViewModel? item)
    {
        if (item is null) return Task.CompletedTask;
        // The device is handed to the details view model before navigating, so the details page
        // already has its data when it opens.
        _details.Show(item.Finding.Device, typeof(DriverScanViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Reads the stored flag on every visit, so the page matches settings that were changed
            // while it was hidden.
            OnlineSearchEnabled = (await _settings.LoadAsync(cancellationToken)).AllowOnlineDriverSearch;
            // The system manufacturer is fetched only once. If the query fails it stays null and
            // is retried on the next visit.
            _systemManufacturer ??= (await _system.GetSystemInformationAsync(cancellationToken)).SystemManufacturer;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is only logged, and the page still shows its
            // result and history. Cancellation propagates to the caller.
            _logger.LogWarning(ex, "Einstellungen oder Systeminformationen für die Scanseite nicht lesbar.");
        }

        ScanResult? current = _scan.Current;
        // Applies the service's current result only if it is a different object from the one
        // shown, which avoids rebuilding and disposing the recommendation items on every visit.
        if (current is not null && !ReferenceEquals(current, _shown)) Apply(current);
        else if (_shown is null)
        {
            // Before any result exists, the page shows the configured sources and only the system
            // manufacturer link, because an empty device list is passed.
            ShowConfiguredSources();
            ShowManufacturerLinks([]);
        }
        await LoadHistoryAsync(cancellationToken);

        if (_startOnActivation)
        {
            _startOnActivation = false;
            // The pending start is consumed even when no scan can begin, for example during an
            // installation.
            if (CanScan()) await ScanCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Erhöht oder verringert einen bereits angezeigten Zählerstand (z. B. nach einer Installation).
    /// Ist der Zählerstand keine gültige Zahl, bleibt er unverändert.
    /// </summary>
    public static string AddToCount(string count, int delta)
        => int.TryParse(count, NumberStyles.Integer, CultureInfo.CurrentCulture, out int value)
            ? Math.Max(0, value + delta).ToString(CultureInfo.CurrentCulture)
            : count;

    /// <summary>
    /// Replaces everything on screen with this result. Apply sets _shown first, so later setting
    /// changes no longer alter the source list.
    /// </summary>
    private void Apply(ScanResult result)
    {
        _shown = result;
        CultureInfo culture = CultureInfo.CurrentCulture;
        HasResult = true;
        DeviceCount = result.Findings.Count.ToString(culture);
        // The update count comes from the recommendations, not from a status, while the other
        // counters are sums of status counts.
        UpdateCount = result.Recommendations.Count.ToString(culture);
        CurrentCount = result.Count(DriverStatus.Current).ToString(culture);
        ProblemCount = (result.Count(DriverStatus.Missing) + result.Count(DriverStatus.Error)).ToString(culture);
        CheckCount = (result.Count(DriverStatus.Unknown) + result.Count(DriverStatus.VerificationRequired)
                      + result.Count(DriverStatus.Incompatible)).ToString(culture);
        // Shows the start time in local short format and the duration with one decimal, so 12.34
        // seconds appears as 12.3, with the culture's decimal separator.
        ResultText = string.Create(culture, $"Scan vom {result.StartedAt.ToLocalTime():g} · Dauer {result.Duration.TotalSeconds:0.0} s");
        // All scan errors are joined with spaces into one notice, which is null when there are
        // none.
        LimitationMessage = result.Errors.Count == 0 ? null : string.Join(" ", result.Errors);

        // Alle Geräte, für die ein neuerer Treiber bereitliegt.
        HashSet<string> recommended = new(result.Recommendations.Select(r => r.Device.Id), StringComparer.Ordinal);
        // The old items are disposed before they are replaced, as is done in Dispose.
        foreach (ScanFindingItemViewModel old in Recommendations) old.Dispose();
        Recommendations.Clear();
        // Only findings whose device id is in the recommended set are listed, ordered by severity
        // and then by device name.
        foreach (ScanFinding finding in result.Findings
            .Where(f => recommended.Contains(f.Device.Id))
            .OrderBy(f => ScanStatusText.Severity(f.Status))
            .ThenBy(f => f.Device.DeviceName, StringComparer.CurrentCultureIgnoreCase))
        {
            // These items receive the download service, the dialogs, the downloads folder and this
            // page as install host, so they can download and install.
            Recommendations.Add(new ScanFindingItemViewModel(finding, _downloads, _dialogs, _paths.DownloadsDirectory, this));
        }
        HasRecommendations = Recommendations.Count > 0;
        // Three cases: sources were actually queried; online search was on but not queried this
        // time; or online search was off.
        NoRecommendationsText = result.OnlineSearched
            ? "Weder auf diesem PC noch in den abgefragten Online-Quellen gibt es für ein Gerät einen neueren, passenden und signierten Treiber."
            : result.OnlineSearchEnabled
                ? "Auf diesem PC liegt kein neuerer, passender Treiber bereit. Die Online-Quellen konnten diesmal nicht abgefragt werden."
                : "Auf diesem PC liegt für kein Gerät ein neuerer, passender und signierter Treiber bereit. Schalte die Online-Suche ein, um auch Windows Update und NVIDIA zu fragen.";

        ShowSources(result);
        ShowManufacturerLinks(result.Findings.Select(f => f.Device));

        // Übrige Geräte mit auffälligem Prüfergebnis – nach Relevanz sortiert.
        Attention.Clear();
        // Shows findings that are neither recommended nor Current or Unknown, sorted like the
        // recommendations.
        foreach (ScanFinding finding in result.Findings
            .Where(f => !recommended.Contains(f.Device.Id) && f.Status is not (DriverStatus.Current or DriverStatus.Unknown))
            .OrderBy(f => ScanStatusText.Severity(f.Status))
            .ThenBy(f => f.Device.DeviceName, StringComparer.CurrentCultureIgnoreCase))
        {
            // These items get no services or host, so they only display the finding.
            Attention.Add(new ScanFindingItemViewModel(finding, null, null, null));
        }
    }

    private async Task LoadHistoryAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Asks the repository for 8 recent entries.
            IReadOnlyList<ScanHistoryEntry> entries = await _history.GetRecentAsync(8, cancellationToken);
            // The list is cleared only after the load has succeeded, so a failed load leaves the
            // previous history on screen.
            History.Clear();
            foreach (ScanHistoryEntry entry in entries) History.Add(new ScanHistoryItemViewModel(entry));
            HasHistory = History.Count > 0;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scanverlauf konnte nicht geladen werden.");
        }
    }

    public void Dispose()
    {
        // This undoes the subscription made in the constructor and disposes the recommendation
        // items, as Apply does before replacing them.
        _settings.SettingsChanged -= OnSettingsChanged;
        foreach (ScanFindingItemViewModel item in Recommendations) item.Dispose();
        // Only non-null while a scan is still running when the page is disposed.
        _scanCts?.Dispose();
    }
}
