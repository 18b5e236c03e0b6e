/*
 * Builds the dashboard's display strings from three sources: system information, the device
 * inventory and a summary of the most recent driver scan. On navigation, system information and
 * inventory are reloaded only on the first visit or when the inventory service holds a different
 * instance from the one last shown. The scan summary is reloaded on every visit. The refresh
 * command forces inventory re-detection. Failures are logged and shown as placeholder text or an
 * error message, while cancellation is always rethrown to the caller.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;
using Microsoft.Extensions.Logging;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Dashboard mit dem Windows-Systemüberblick, Gerätekennzahlen und dem letzten Treiberscan.
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    /// <summary>
    /// Shown whenever a system value is missing or blank; also used for memory when FormatMemory
    /// returns null.
    /// </summary>
    public const string NotAvailable = "Noch nicht verfügbar";

    private readonly ISystemInformationService _systemInformation;
    private readonly IHardwareInventoryService _inventory;
    private readonly INavigationService _navigation;
    private readonly IDriverScanService _scan;
    private readonly IScanHistoryRepository _history;
    private readonly DriverScanViewModel _scanPage;
    private readonly ILogger<DashboardViewModel> _logger;
    /// <summary>
    /// Set once system information has been applied; until then every navigation triggers a full
    /// load.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Compared by reference with the inventory service's Current, so any new inventory instance
    /// makes the next navigation reload the dashboard.
    /// </summary>
    private DeviceInventory? _shownInventory;

    public DashboardViewModel(
        ISystemInformationService systemInformation,
        IHardwareInventoryService inventory,
        INavigationService navigation,
        IDriverScanService scan,
        IScanHistoryRepository history,
        DriverScanViewModel scanPage,
        ILogger<DashboardViewModel> logger)
    {
        _systemInformation = systemInformation;
        _inventory = inventory;
        _navigation = navigation;
        _scan = scan;
        _history = history;
        _scanPage = scanPage;
        _logger = logger;
    }

    public override string? Title => "Dashboard";

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string ComputerName { get; set; } = "–";

    [ObservableProperty]
    public partial string WindowsVersion { get; set; } = "–";

    [ObservableProperty]
    public partial string Processor { get; set; } = "–";

    [ObservableProperty]
    public partial string Memory { get; set; } = "–";

    /// <summary>Aktuelle Bildschirmgrafik(en); mehrere Adapter getrennt.</summary>
    [ObservableProperty]
    public partial string Graphics { get; set; } = "–";

    [ObservableProperty]
    public partial string DeviceCount { get; set; } = "–";

    [ObservableProperty]
    public partial string DeviceErrorCount { get; set; } = "–";

    [ObservableProperty]
    public partial string DeviceErrorHint { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CurrentDriverCount { get; set; } = "–";

    [ObservableProperty]
    public partial string CurrentDriverHint { get; set; } = "Noch kein Scan";

    [ObservableProperty]
    public partial string UpdateCount { get; set; } = "–";

    [ObservableProperty]
    public partial string UpdateHint { get; set; } = "Noch kein Scan";

    [ObservableProperty]
    public partial string LastScanTitle { get; set; } = "Noch kein Scan durchgeführt.";

    [ObservableProperty]
    public partial string LastScanDetails { get; set; } = "Starte den Treiberscan, um zu prüfen, ob für deine Geräte neuere passende Treiber bekannt sind.";

    /// <summary>
    /// Passing forceInventory true makes the inventory service rescan instead of returning its
    /// cached result; system information is reloaded either way, but the scan summary is not.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken)
        => LoadAsync(forceInventory: true, cancellationToken);

    [RelayCommand]
    private Task ScanAsync()
    {
        // The flag is set before navigating so that the scan page's activation, triggered by the
        // navigation, already sees it and starts scanning.
        _scanPage.StartOnNextActivation();
        return _navigation.NavigateToAsync<DriverScanViewModel>();
    }

    [RelayCommand]
    private Task OpenScanAsync() => _navigation.NavigateToAsync<DriverScanViewModel>();

    [RelayCommand]
    private Task OpenHardwareAsync() => _navigation.NavigateToAsync<HardwareViewModel>();

    [RelayCommand]
    private Task OpenBackupsAsync() => _navigation.NavigateToAsync<BackupViewModel>();

    [RelayCommand]
    private Task OpenDiagnosticsAsync() => _navigation.NavigateToAsync<DiagnosticsViewModel>();

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Skips the expensive reload when the same inventory instance is still on screen.
        if (!_loaded || !ReferenceEquals(_inventory.Current, _shownInventory))
        {
            await LoadAsync(forceInventory: false, cancellationToken);
        }

        // Runs on every visit because a scan may have finished since the dashboard was last shown.
        await LoadScanAsync(cancellationToken);
    }

    private async Task LoadScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A scan held in memory by the scan service wins; otherwise the first of up to ten
            // history entries that succeeded fully or partially is used, and if none qualifies the
            // entry is null.
            var entry = _scan.Current is { } current
                ? ScanHistoryEntry.From(current)
                : (await _history.GetRecentAsync(10, cancellationToken))
                    .FirstOrDefault(e =>
                        e.Outcome is Core.Enums.OperationOutcome.Succeeded
                            or Core.Enums.OperationOutcome.PartiallySucceeded);
            ApplyScan(entry);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled navigation is not logged as a failed scan load.
            throw;
        }
        catch (Exception exception)
        {
            // Only logged; the scan tiles keep whatever text they showed before.
            _logger.LogWarning(exception, "Letzter Scan konnte nicht geladen werden.");
        }
    }

    private void ApplyScan(ScanHistoryEntry? entry)
    {
        // With no usable scan, the existing texts (initially "Noch kein Scan") remain unchanged.
        if (entry is null)
        {
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        // The "g" pattern gives the short date plus short time in the current culture, after
        // conversion to local time.
        var when = entry.ScanDate.ToLocalTime().ToString("g", culture);
        CurrentDriverCount = entry.CurrentFound.ToString(culture);
        CurrentDriverHint = "laut Scan vom " + when;
        UpdateCount = entry.UpdatesFound.ToString(culture);
        // Exactly one hint is chosen: if updates were found, it points to the scan page; otherwise
        // it says whether the online search was included.
        UpdateHint = entry.UpdatesFound > 0
            ? "Details im Treiberscan"
            : entry.OnlineSearched ? "lokal und online geprüft" : "nur lokal geprüft · Online-Suche aus";

        LastScanTitle = "Am " + when;
        // For example, 2 missing and 1 faulty drivers give 3 needing action, and 1 needing
        // verification, 0 unknown and 2 incompatible give 3 uncertain.
        var actionNeeded = entry.MissingFound + entry.ErrorsFound;
        var uncertain = entry.VerificationFound + entry.UnknownFound + entry.IncompatibleFound;
        LastScanDetails = string.Create(
            culture,
            $"{entry.DevicesScanned} Geräte geprüft · {entry.UpdatesFound} Empfehlungen · {actionNeeded} mit Handlungsbedarf · {uncertain} unklar.");
        if (entry.Outcome == Core.Enums.OperationOutcome.PartiallySucceeded)
        {
            LastScanDetails += " Der Scan war eingeschränkt.";
        }
    }

    private async Task LoadAsync(bool forceInventory, CancellationToken cancellationToken)
    {
        // The previous error is cleared up front so a successful reload removes it.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var info = await _systemInformation.GetSystemInformationAsync(cancellationToken);
            Apply(info);
            // Set before the inventory step, because inventory failures are handled separately and
            // must not cause a full reload on every visit.
            _loaded = true;
            await LoadInventoryAsync(forceInventory, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Systeminformationen konnten nicht geladen werden.");
            // Fields applied before the failure keep their new values; only this message signals
            // the problem.
            ErrorMessage = "Die Systeminformationen konnten nicht vollständig ermittelt werden. Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Apply(SystemInformation info)
    {
        // A null, empty or whitespace name falls back to NotAvailable.
        ComputerName = string.IsNullOrWhiteSpace(info.ComputerName) ? NotAvailable : info.ComputerName;

        // Blank parts are dropped before joining. For example, if only the build is known, the
        // result is "Build " followed by that build, with no stray separators.
        var windows = string.Join(
            " · ",
            new[] { info.WindowsEdition, info.WindowsDisplayVersion, info.WindowsBuild is null ? null : "Build " + info.WindowsBuild }
                .Where(p => !string.IsNullOrWhiteSpace(p)));
        WindowsVersion = windows.Length == 0 ? NotAvailable : windows;

        Processor = info.ProcessorName is { } name
            ? string.Create(CultureInfo.CurrentCulture, $"{name} ({info.LogicalProcessorCount} logische Prozessoren)")
            : NotAvailable;

        // FormatMemory returns null for unknown or zero memory, so NotAvailable is shown instead.
        Memory = FormatMemory(info.TotalPhysicalMemoryBytes) ?? NotAvailable;
    }

    private async Task LoadInventoryAsync(bool force, CancellationToken cancellationToken)
    {
        try
        {
            // A forced refresh always re-detects hardware, whereas GetOrRefreshAsync may return an
            // inventory it already holds.
            var inventory = force
                ? await _inventory.RefreshAsync(cancellationToken)
                : await _inventory.GetOrRefreshAsync(cancellationToken);
            Apply(inventory);
            // Recorded only after a successful apply, so a failed detection leaves the previous
            // reference in place.
            _shownInventory = inventory;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Hardwareerkennung für das Dashboard fehlgeschlagen.");
            // Device tiles are reset so that stale counts are not shown next to the failure hint.
            DeviceCount = "–";
            DeviceErrorCount = "–";
            DeviceErrorHint = "Erkennung fehlgeschlagen";
            Graphics = NotAvailable;
        }
    }

    private void Apply(DeviceInventory inventory)
    {
        var culture = CultureInfo.CurrentCulture;
        DeviceCount = inventory.PresentCount.ToString(culture);

        DeviceErrorCount = inventory.ProblemCount.ToString(culture);
        DeviceErrorHint = inventory.ProblemCount == 0
            ? "Windows meldet keine Probleme"
            : "Details unter Hardware";

        var graphics = inventory.GraphicsAdapters;
        // Each adapter appears on its own line; an empty list gets an explicit message instead of
        // NotAvailable.
        Graphics = graphics.Count > 0
            ? string.Join(Environment.NewLine, graphics)
            : "Keine Grafikkarte erkannt";
    }

    /// <summary>Menge physischer Arbeitsspeicher; null ohne belastbaren Wert.</summary>
    public static string? FormatMemory(ulong? bytes)
    {
        // Zero is treated as unknown, like null, so no "0 GB" is ever shown.
        if (bytes is null or 0)
        {
            return null;
        }

        // Uses binary units: 17,000,000,000 bytes divided by 1024³ is about 15.83, which the "0.#"
        // format turns into "15.8 GB" with the current culture's decimal separator.
        var gigabytes = bytes.Value / 1024d / 1024d / 1024d;
        return string.Create(CultureInfo.CurrentCulture, $"{gigabytes:0.#} GB");
    }
}
