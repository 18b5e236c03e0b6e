/*
 * Backs the driver list page: it loads the installed-driver inventory, pairs each device with the
 * matching finding from the current driver scan, and shows the result through a filter and a
 * search box. LoadAsync fetches the inventory, and Apply rebuilds the sorted master list _all and
 * the package list. ApplyFilter then copies the matching part of _all into Items, and it runs
 * again whenever the filter or the search text changes. The watchlist part keeps the _watched set
 * of device instance IDs, which stars items and drives the "Beobachtet" filter, and it can start a
 * background check. BuildTable turns the visible rows into a report for export.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using TreiberPilot.UI.Services;
using Microsoft.Extensions.Logging;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Ansicht „Treiber“: installierte Treiber und ihre Zuordnung zur Hardware.
/// Nur lesend – installiert oder entfernt keine Treiber.
/// </summary>
public sealed partial class DriverListViewModel : PageViewModel
{
    private readonly IDriverInventoryService _drivers;
    private readonly INavigationService _navigation;
    private readonly DeviceDetailsViewModel _details;
    private readonly IDriverScanService _scan;
    private readonly DriverScanViewModel _scanPage;
    private readonly ILogger<DriverListViewModel> _logger;
    private readonly IReportExporter? _exporter;
    private readonly IDialogService? _dialogs;
    private readonly IWatchlistService? _watchlist;
    private readonly ISettingsService? _settings;
    /// <summary>
    /// Captured once in the constructor; OnUi uses it to bring watchlist change events back to the
    /// thread that created the view model.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// The inventory object last passed to Apply; LoadAsync compares it by reference to decide
    /// whether the list must be rebuilt.
    /// </summary>
    private DriverInventory? _shown;

    /// <summary>Geräte-IDs der beobachteten Geräte.</summary>
    private HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The scan result last used to build the items, also compared by reference in LoadAsync.
    /// </summary>
    private ScanResult? _shownScan;
    /// <summary>
    /// Every inventory entry as an item, already sorted; Items holds only the filtered subset of
    /// these same instances, so setting IsWatched on one is visible in both.
    /// </summary>
    private IReadOnlyList<DriverItemViewModel> _all = Array.Empty<DriverItemViewModel>();

    public DriverListViewModel(
        IDriverInventoryService drivers,
        INavigationService navigation,
        DeviceDetailsViewModel details,
        IDriverScanService scan,
        DriverScanViewModel scanPage,
        ILogger<DriverListViewModel> logger,
        IReportExporter? exporter = null,
        IDialogService? dialogs = null,
        IWatchlistService? watchlist = null,
        ISettingsService? settings = null)
    {
        _watchlist = watchlist;
        _settings = settings;
        // If the view model is built on a thread without a synchronization context, this is null
        // and OnUi then runs actions inline.
        _ui = SynchronizationContext.Current;
        if (watchlist is not null)
        {
            // The handler may fire on any thread, so it is routed through OnUi; the task from
            // RefreshWatchlistAsync is not awaited, and that method handles its own errors.
            watchlist.Changed += (_, _) => OnUi(() => RefreshWatchlistAsync());
        }
        _exporter = exporter;
        _dialogs = dialogs;
        _drivers = drivers;
        _navigation = navigation;
        _details = details;
        _scan = scan;
        _scanPage = scanPage;
        _logger = logger;

        // Setting this raises OnSelectedFilterChanged, so ApplyFilter already runs here on the
        // empty _all: Items stays empty and IsEmpty stays false.
        SelectedFilter = FilterOptions[0];
    }

    public override string Title => "Treiber";

    /// <summary>
    /// Index 0 ("Alle") is the default chosen in the constructor; the order here is the order
    /// offered to the user.
    /// </summary>
    public IReadOnlyList<DriverFilterOption> FilterOptions { get; } =
    [
        new(DriverFilter.All, "Alle"),
        new(DriverFilter.Updates, "Updates verfügbar"),
        new(DriverFilter.Current, "Aktuell"),
        new(DriverFilter.Missing, "Fehlend"),
        new(DriverFilter.Error, "Fehlerhaft"),
        new(DriverFilter.Unclear, "Unklar"),
        new(DriverFilter.ThirdParty, "Drittanbieter"),
        new(DriverFilter.Inbox, "Windows"),
        new(DriverFilter.Watched, "Beobachtet"),
    ];

    /// <summary>Ob Ergebnisse eines Treiberscans vorliegen.</summary>
    [ObservableProperty]
    public partial bool HasScan { get; set; }

    /// <summary>Hinweistext über den Spalten „Verfügbar“ und „Status“.</summary>
    [ObservableProperty]
    public partial string ScanInfoText { get; set; } = "";

    /// <summary>Text, wenn die Liste leer ist – passend zu Filter und Scan.</summary>
    [ObservableProperty]
    public partial string EmptyText { get; set; } = "Keine Treiber entsprechen dem Filter oder der Suche.";

    public ObservableCollection<DriverItemViewModel> Items { get; } = [];
    public ObservableCollection<DriverPackageItemViewModel> Packages { get; } = [];

    [ObservableProperty]
    public partial DriverFilterOption? SelectedFilter { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string? PackageMessage { get; set; }

    [ObservableProperty]
    public partial string LastDetectedText { get; set; } = "–";

    [ObservableProperty]
    public partial string InstalledCount { get; set; } = "–";

    [ObservableProperty]
    public partial string ThirdPartyCount { get; set; } = "–";

    [ObservableProperty]
    public partial string MissingCount { get; set; } = "–";

    [ObservableProperty]
    public partial string ErrorCount { get; set; } = "–";

    [ObservableProperty]
    public partial string SummaryText { get; set; } = "";

    [ObservableProperty]
    public partial string PackageSummaryText { get; set; } = "";

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    /// <summary>
    /// force: true bypasses the cached inventory that GetOrRefreshAsync would return.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken) => LoadAsync(force: true, cancellationToken);

    [RelayCommand]
    private Task OpenDetailsAsync(DriverItemViewModel? item)
    {
        // A null item, for example a command fired with no row selected, does nothing.
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // The details page is told which page to return to before navigation starts.
        _details.Show(item.Entry.Device, returnPage: typeof(DriverListViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    [RelayCommand]
    private Task StartScanAsync()
    {
        // The scan page is only flagged here; the scan begins when that page is next activated by
        // the navigation below.
        _scanPage.StartOnNextActivation();
        return _navigation.NavigateToAsync<DriverScanViewModel>();
    }

    /// <summary>Ob die Watchlist angeboten wird.</summary>
    public bool HasWatchlist => _watchlist is not null;

    // ────────────────────────────────────────────── Watchlist (Plus)

    /// <summary>Die beobachteten Geräte.</summary>
    public ObservableCollection<WatchlistItemViewModel> WatchlistItems { get; } = [];

    /// <summary>Einordnung der Watchlist: was geprüft wird und wann.</summary>
    [ObservableProperty]
    public partial string WatchlistSummary { get; private set; } = "";

    /// <summary>Ergebnis der letzten Prüfung.</summary>
    [ObservableProperty]
    public partial string WatchlistResult { get; private set; } = "";

    /// <summary>Ob die letzte Prüfung neue Treiber meldet.</summary>
    [ObservableProperty]
    public partial bool WatchlistHasNews { get; private set; }

    /// <summary>Ob gerade geprüft wird.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckWatchlistCommand))]
    public partial bool IsCheckingWatchlist { get; private set; }

    /// <summary>Setzt oder entfernt die Beobachtung eines Geräts.</summary>
    [RelayCommand]
    private async Task ToggleWatchAsync(DriverItemViewModel? item)
    {
        // Devices without an instance ID cannot be watched, because the watch set is keyed by that
        // ID.
        if (_watchlist is null || item is null
            || string.IsNullOrWhiteSpace(item.Entry.Device.DeviceInstanceId))
        {
            return;
        }

        var watched = !item.IsWatched;
        // The star flips before the service call, so the user sees it at once; the catch block
        // below restores the old value if the call fails.
        item.IsWatched = watched;          // sofort sichtbar
        try
        {
            await _watchlist.SetWatchedAsync(item.Entry.Device, watched, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Undoes the early flip so the star matches the stored watchlist again.
            item.IsWatched = !watched;
            _logger.LogError(exception, "Watchlist konnte nicht geändert werden");
            ErrorMessage = $"Die Watchlist konnte nicht geändert werden: {exception.Message}";
        }
    }

    /// <summary>
    /// WatchlistItems.Count does not raise CanExecuteChanged by itself, so RefreshWatchlistAsync
    /// notifies the command after it rebuilds the collection.
    /// </summary>
    private bool CanCheckWatchlist() => _watchlist is not null && WatchlistItems.Count > 0 && !IsCheckingWatchlist;

    /// <summary>Prüft, ob es für beobachtete Geräte neue Treiber gibt – ohne
    /// Installation. Online-Suche nur, wenn Online-Auto-Update erlaubt ist.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckWatchlist))]
    private async Task CheckWatchlistAsync()
    {
        if (_watchlist is null)
        {
            return;
        }
        // This also disables the command through NotifyCanExecuteChangedFor until the finally
        // block clears it.
        IsCheckingWatchlist = true;
        WatchlistResult = "Die beobachteten Geräte werden geprüft – das dauert so lange wie ein Treiberscan …";
        WatchlistHasNews = false;
        try
        {
            // Das Suchen vor Ort berührt den Treiberspeicher – daher im
            // Hintergrund; der Scan der Ein-Klick-Installation wird dabei
            // wie üblich abgelehnt.
            var result = await Task.Run(() => _watchlist.CheckAsync(CancellationToken.None));
            WatchlistResult = DescribeCheck(result);
            // Drives the highlight of the result text; it stays false on every error path because
            // it was reset above.
            WatchlistHasNews = result.NewUpdates.Count > 0;
            // With force: false the cached inventory is used, and the list is rebuilt only if the
            // inventory or the scan's current result is a different object than last shown.
            await LoadAsync(force: false, CancellationToken.None);   // NEU wird sichtbar
        }
        catch (ProFeatureLockedException exception)
        {
            // Catch clauses are tried in order, so a ProFeatureLockedException is handled here
            // even if it is also a TreiberPilotException.
            WatchlistResult = exception.Message;
        }
        catch (TreiberPilotException exception)
        {
            WatchlistResult = exception.Message + " Versuche es nach dem Ende des Scans erneut.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Watchlist-Prüfung fehlgeschlagen");
            WatchlistResult = "Die Prüfung ist fehlgeschlagen. Details stehen im Protokoll.";
        }
        finally
        {
            // Runs on success and failure alike, so the command becomes available again.
            IsCheckingWatchlist = false;
        }
    }

    /// <summary>Beschreibt das Ergebnis der Prüfung für die Anzeige.</summary>
    public static string DescribeCheck(WatchlistCheckResult result)
    {
        // Example: two new updates for devices "A" and "B", checked online, give "Geprüft am …,
        // mit Online-Quellen. Neue Treiber für 2 Geräte: A, B. Installiert wird …".
        ArgumentNullException.ThrowIfNull(result);
        var culture = CultureInfo.CurrentCulture;
        var where = result.OnlineSearched
            ? "mit Online-Quellen"
            : "nur lokal (Online-Suche nicht erlaubt oder nicht erreichbar)";
        // Only the single-update case names the offered version; with more updates only the device
        // names are joined with commas.
        var news = result.NewUpdates.Count switch
        {
            0 => "Kein neuer Treiber für beobachtete Geräte.",
            1 => $"Neuer Treiber für {result.NewUpdates[0].Entry.DeviceName}: " +
                 $"{result.NewUpdates[0].Entry.LastOfferedVersion}.",
            var count => $"Neue Treiber für {count} Geräte: " +
                         string.Join(", ", result.NewUpdates.Select(f => f.Entry.DeviceName)) + ".",
        };
        // "g" is the culture's short date plus short time, shown after conversion to local time.
        return $"Geprüft am {result.CheckedAt.ToLocalTime().ToString("g", culture)}, {where}. " +
               $"{news} Installiert wird nur, wenn du es im Treiberscan bestätigst.";
    }

    private async Task RefreshWatchlistAsync()
    {
        if (_watchlist is null)
        {
            return;
        }

        try
        {
            // The watchlist entries are read before the settings, and both must succeed before any
            // visible state changes.
            var entries = await _watchlist.GetAsync(CancellationToken.None);
            // Without a settings service the interval stays null, and Summarize then leaves out
            // the schedule part.
            ScanSchedule? interval = _settings is null ? null : (await _settings.LoadAsync(CancellationToken.None)).WatchlistInterval;

            // Sterne der Liste an die Watchlist angleichen.
            _watched = new HashSet<string>(entries.Select(e => e.DeviceInstanceId),
                StringComparer.OrdinalIgnoreCase);
            // Updates the stars on the existing items in place, without rebuilding the list.
            foreach (var item in _all)
            {
                item.IsWatched = _watched.Contains(item.Entry.Device.DeviceInstanceId);
            }

            // The collection is cleared and refilled rather than replaced, so bindings keep the
            // same instance.
            WatchlistItems.Clear();
            foreach (var entry in entries)
            {
                WatchlistItems.Add(new WatchlistItemViewModel(entry));
            }
            WatchlistSummary = Summarize(entries, interval, CultureInfo.CurrentCulture);
            // Needed because CanCheckWatchlist depends on WatchlistItems.Count.
            CheckWatchlistCommand.NotifyCanExecuteChanged();

            // Im Filter „Beobachtet“ die Liste sofort anpassen.
            if (SelectedFilter?.Value == DriverFilter.Watched)
            {
                // Other filters do not depend on the watch set, so they are not reapplied here.
                ApplyFilter();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Stars and WatchlistItems keep their previous state when reading fails; only the
            // summary reports the error.
            _logger.LogError(exception, "Watchlist konnte nicht gelesen werden");
            WatchlistSummary = "Die Watchlist konnte nicht gelesen werden. Details stehen im Protokoll.";
        }
    }

    /// <summary>Zusammenfassung der Watchlist.</summary>
    public static string Summarize(
        IReadOnlyList<WatchlistEntry> entries,
        ScanSchedule? interval,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty list gets a hint instead of a count.
        if (entries.Count == 0)
        {
            return "Noch keine Geräte beobachtet. " +
                   "Markiere ein Gerät mit dem Stern in der Liste oder in den Gerätedetails.";
        }

        // If any entry has never been checked, no time is shown; otherwise the earliest
        // LastCheckedAt is shown, that is the least recent check among all devices.
        var checkedPart = !entries.All(e => e.LastCheckedAt is not null)
            ? " · noch nicht vollständig geprüft"
            : $" · zuletzt geprüft am {entries.Min(e => e.LastCheckedAt!.Value).ToLocalTime().ToString("g", culture)}";
        // A null interval or any value not listed here adds no schedule text.
        var schedule = interval switch
        {
            ScanSchedule.Daily => " · Prüfung täglich",
            ScanSchedule.Weekly => " · Prüfung wöchentlich",
            ScanSchedule.Monthly => " · Prüfung monatlich",
            ScanSchedule.Manual => " · Prüfung nur manuell",
            _ => "",
        };
        // Example: one entry, Weekly, all checked gives "1 Gerät beobachtet · Prüfung wöchentlich
        // · zuletzt geprüft am …".
        return $"{entries.Count} {(entries.Count == 1 ? "Gerät" : "Geräte")} beobachtet{schedule}{checkedPart}";
    }

    /// <summary>Führt eine Aktion im UI-Thread aus.</summary>
    private void OnUi(Action action)
    {
        // Runs inline when no context was captured or when the caller is already on it; otherwise
        // Post queues the action and returns at once.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
        }
        else
        {
            _ui.Post(_ => action(), null);
        }
    }

    [ObservableProperty]
    public partial string? LastExport { get; set; }

    /// <summary>
    /// Export is offered only when a report exporter was supplied.
    /// </summary>
    public bool CanSave => _exporter is not null;

    /// <summary>Die sichtbare Treiberliste als Tabelle – mitsamt der
    /// Scanspalten, wenn bereits gescannt wurde.</summary>
    public ReportTable BuildTable(DateTimeOffset createdAt)
    {
        // Rows come from Items, so the report holds exactly the filtered and searched rows on
        // screen; the ten cells must stay in the same order as the ten headers below.
        var rows = Items.Select(i => (IReadOnlyList<string>)new[]
        {
            i.Name, i.ClassName, i.StatusText, i.Provider, i.Version, i.Date, i.InfName, i.SignatureShort,
            i.ScanStatus, i.Offered,
        }).ToList();
        // Reads the label of SelectedFilter, which the constructor sets to the first option.
        var scope = $"Filter: {SelectedFilter!.Label}"
            + (string.IsNullOrWhiteSpace(SearchText) ? "" : $" · Suche: {SearchText}")
            + $" · {rows.Count} Geräte";
        return new ReportTable(
            "TreiberPilot – Treiberliste",
            scope,
            new[] { "Gerät", "Klasse", "Gerätestatus", "Anbieter", "Version", "Datum",
                    "INF", "Signatur", "Scanstatus", "Angeboten" },
            rows,
            new[] { "Angaben laut Windows (Treiberspeicher nur gelesen). Scanstatus und Angebot stammen aus dem letzten Treiberscan.",
                    "Der Bericht enthält keinen Computernamen." },
            createdAt);
    }

    [RelayCommand]
    private async Task ExportAsync(string? format)
    {
        // A command fired without a format parameter does nothing.
        if (_exporter is null || format is null)
        {
            return;
        }
        // Clears any earlier error so only the outcome of this export is shown.
        ErrorMessage = null;
        try
        {
            // Holds the value SaveTableAsync returns, and it is set only when saving succeeds.
            LastExport = await _exporter.SaveTableAsync(
                BuildTable(DateTimeOffset.Now), format, "TreiberPilot-Treiberliste", "Treiberliste");
        }
        catch (ProFeatureLockedException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Treiberliste konnte nicht gespeichert werden");
            ErrorMessage = $"Die Treiberliste konnte nicht gespeichert werden: {exception.Message}";
        }
    }

    [RelayCommand]
    private void OpenReports()
    {
        if (_exporter is null || _dialogs is null)
        {
            return;
        }
        // Creates the folder first so the dialog can open it even before the first report is
        // saved; an existing folder is left as is.
        Directory.CreateDirectory(_exporter.ReportsDirectory);
        _dialogs.OpenFolder(_exporter.ReportsDirectory);
    }

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // The list is loaded before the watchlist refresh, so the refresh can set the stars on the
        // freshly built items in _all.
        await LoadAsync(force: false, cancellationToken);
        await RefreshWatchlistAsync();
    }

    private async Task LoadAsync(bool force, CancellationToken cancellationToken)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // force selects a fresh read; otherwise the service may return its cached inventory,
            // which keeps the reference check below cheap.
            var current = force
                ? await _drivers.RefreshAsync(cancellationToken)
                : await _drivers.GetOrRefreshAsync(cancellationToken);

            // Liste nur neu einordnen, wenn sich etwas geändert hat.
            if (!ReferenceEquals(current, _shown) || !ReferenceEquals(_scan.Current, _shownScan))
            {
                // Must be set before Apply, because Apply reads _shownScan to attach findings.
                _shownScan = _scan.Current;
                Apply(current);
                // Set only after Apply succeeds, so if Apply throws, the next load sees a
                // different reference and tries again.
                _shown = current;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller; the finally block still clears IsLoading.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Treiberinventar konnte nicht erstellt werden.");
            ErrorMessage = "Die installierten Treiber konnten nicht ermittelt werden. Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Apply(DriverInventory inventory)
    {
        var culture = CultureInfo.CurrentCulture;
        // Counts come from the inventory as a whole, not from the filtered list.
        InstalledCount = inventory.InstalledCount.ToString(culture);
        ThirdPartyCount = inventory.ThirdPartyCount.ToString(culture);
        MissingCount = inventory.MissingCount.ToString(culture);
        ErrorCount = inventory.ErrorCount.ToString(culture);
        LastDetectedText = $"Erkannt am {inventory.CreatedAt.ToLocalTime().ToString("g", culture)}";

        // Ergebnisse des zuletzt übernommenen Treiberscans einordnen.
        var scan = _shownScan;
        HasScan = scan is not null;
        ScanInfoText = scan is not null
            ? $"„Verfügbar“ und „Status“ stammen aus dem Treiberscan vom {scan.StartedAt.ToLocalTime().ToString("g", culture)}. " +
              "Die Signaturspalte zeigt die Angabe von Windows; eine eigene Prüfung startest du in den Gerätedetails."
            : "Die Spalten „Verfügbar“ und „Status“ füllt der Treiberscan. In dieser Sitzung wurde noch nicht gescannt.";

        // Each entry gets its scan finding, looked up by device ID, and its star from _watched;
        // devices with a problem sort first, then by name, ignoring case in the current culture.
        _all = inventory.Entries
            .Select(e => new DriverItemViewModel(e, scan?.Find(e.Device.Id))
            { IsWatched = _watched.Contains(e.Device.DeviceInstanceId) })
            .OrderByDescending(i => i.Entry.Device.HasProblem)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Reapplies the current filter and search to the new items.
        ApplyFilter();

        // A message is shown only when the package list could not be read.
        PackageMessage = inventory.PackageResult.IsAvailable ? null : inventory.PackageResult.Message;

        // Pakete, die keinem ermittelten Gerät als Haupttreiber zugeordnet sind.
        var unassigned = new HashSet<string>(
            inventory.UnassignedPackages.Select(p => p.PublishedName),
            StringComparer.OrdinalIgnoreCase);
        // Rebuilt on every Apply; a missing provider sorts as an empty string, so such packages
        // come first, and a missing original name falls back to the published name.
        Packages.Clear();
        foreach (var package in inventory.PackageResult.Packages
                     .OrderBy(p => p.Provider ?? "", StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(p => p.OriginalName ?? p.PublishedName, StringComparer.CurrentCultureIgnoreCase))
        {
            // Marks a package when its published name is in the unassigned set, compared
            // case-insensitively.
            Packages.Add(new DriverPackageItemViewModel(package, unassigned.Contains(package.PublishedName)));
        }

        PackageSummaryText = inventory.PackageResult.IsAvailable
            ? $"{Packages.Count} Pakete von Drittanbietern · {unassigned.Count} keinem bekannten Gerät " +
              $"als Haupttreiber zugeordnet · {Packages.Count(p => p.Package.IsExtension)} Erweiterungen"
            : "Nicht verfügbar";
    }

    private void ApplyFilter()
    {
        // A null selection behaves like "Alle".
        var filter = SelectedFilter?.Value ?? DriverFilter.All;
        var filtered = _all
            .Where(item => filter switch
            {
                DriverFilter.ThirdParty => !(item.Entry.Driver is null || item.Entry.Driver.IsInboxDriver),
                DriverFilter.Inbox => item.Entry.Driver?.IsInboxDriver == true,
                DriverFilter.Missing => item.Entry.Device.Status == DeviceStatus.DriverMissing,
                DriverFilter.Error => item.Entry.Device.Status == DeviceStatus.Error,
                DriverFilter.Updates => item.Finding?.Status == DriverStatus.UpdateAvailable,
                DriverFilter.Current => item.Finding?.Status == DriverStatus.Current,
                DriverFilter.Unclear => item.Finding?.Status is DriverStatus.Unknown or DriverStatus.VerificationRequired or DriverStatus.Error,
                DriverFilter.Watched => item.IsWatched,
                _ => true,
            })
            .Where(item => item.Matches(SearchText))
            .ToList();

        // The same Items instance is cleared and refilled, so bound views stay attached.
        Items.Clear();
        foreach (var item in filtered)
        {
            Items.Add(item);
        }

        // True only when there are items but all are filtered out; an empty inventory leaves
        // IsEmpty false.
        IsEmpty = _all.Count > 0 && filtered.Count == 0;
        // Checked in order: an empty watch set under "Beobachtet", then a scan-based filter with
        // no scan, then the general text.
        EmptyText = filter == DriverFilter.Watched && _watched.Count == 0
            ? "Du beobachtest noch kein Gerät. Klicke auf den Stern vor einem Gerät, um es auf die Watchlist zu setzen."
            : filter is DriverFilter.Updates or DriverFilter.Current or DriverFilter.Unclear && !HasScan
                ? "Für diesen Filter ist ein Treiberscan nötig – in dieser Sitzung wurde noch nicht gescannt."
                : "Keine Treiber entsprechen dem Filter oder der Suche.";
        // Example: 12 of 80 items passing gives "12 von 80 angeschlossenen Geräten angezeigt".
        SummaryText = $"{filtered.Count} von {_all.Count} angeschlossenen Geräten angezeigt";
    }

    /// <summary>
    /// These generated hooks run on each change, so every keystroke in the search box rebuilds
    /// Items at once.
    /// </summary>
    partial void OnSelectedFilterChanged(DriverFilterOption? value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
