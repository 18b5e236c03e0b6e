/*
 * Loads history entries for the chosen period from the history service into AllEntries, then
 * narrows them by area into Items. Changing the period reloads; changing the area only re-filters
 * what is already loaded. The summary counts the whole loaded period, while the exported table is
 * built from Items. LoadAsync guards against overlapping runs and, once finished, reloads if the
 * period changed meanwhile. IsLoading and IsExporting drive whether the refresh and export
 * commands can run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

// Every change TreiberPilot recorded. It can be narrowed to one area and to a period and saved as
// a report. Shows only what was recorded -- filtering never invents an entry.
public sealed partial class HistoryViewModel : PageViewModel
{
    private readonly IHistoryService _history;
    private readonly IReportExporter _exporter;
    private readonly IDialogService _dialogs;
    private readonly ILogger<HistoryViewModel> _logger;
    private bool _ready;

    public HistoryViewModel(
        IHistoryService history,
        IReportExporter exporter,
        IDialogService dialogs,
        ILogger<HistoryViewModel> logger)
    {
        _history = history;
        _exporter = exporter;
        _dialogs = dialogs;
        _logger = logger;

        // Initial selections are made before _ready is set, so the period setter does not start a
        // load during construction; the filter setter only filters the still empty list.
        SelectedFilter = Filters[0];
        SelectedPeriod = Periods[1];
        _ready = true;
    }

    public override string Title => "Verlauf";

    // Every change and every problem.
    public IReadOnlyList<HistoryEntry> AllEntries { get; private set; } = Array.Empty<HistoryEntry>();

    // What the area and period filters leave of it -- i.e. what is on screen. The report is built
    // from this, never from the full history, so what is saved matches what is shown.
    public IReadOnlyList<HistoryEntry> FilteredEntries => Items.Select(item => item.Entry).ToList();

    /// <summary>
    /// Order matters: index 1, 30 days, is the fallback used wherever no period is selected.
    /// </summary>
    public IReadOnlyList<HistoryPeriod> Periods { get; } =
    [
        new(7, "7 Tage"),
        new(30, "30 Tage"),
        new(90, "90 Tage"),
        new(null, "Alles"),
    ];

    /// <summary>
    /// Filters[0] has no category set, meaning everything passes, and serves as the fallback
    /// filter.
    /// </summary>
    public IReadOnlyList<HistoryFilter> Filters { get; } =
    [
        new("All", "Alle", null),
        new("Devices", "Geräte", new HashSet<HistoryCategory> { HistoryCategory.Device }),
        new("Drivers", "Treiberwechsel", new HashSet<HistoryCategory> { HistoryCategory.DriverChange }),
        new("Problems", "Fehler", new HashSet<HistoryCategory> { HistoryCategory.Problem }),
        new("Installations", "Installationen", new HashSet<HistoryCategory> { HistoryCategory.Installation, HistoryCategory.Restore }),
        new("Backups", "Sicherungen", new HashSet<HistoryCategory> { HistoryCategory.Backup }),
        new("Scans", "Scans und Berichte", new HashSet<HistoryCategory> { HistoryCategory.Scan, HistoryCategory.Report }),
    ];

    public ObservableCollection<HistoryItemViewModel> Items { get; } = [];

    [ObservableProperty]
    private HistoryPeriod? selectedPeriod;

    [ObservableProperty]
    private HistoryFilter? selectedFilter;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool isLoading;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool hasItems;

    [ObservableProperty]
    private string summaryText = "";

    partial void OnSelectedPeriodChanged(HistoryPeriod? value)
    {
        // Fire-and-forget. If a load is already running, LoadAsync returns at once; the running
        // load then loads the new period when it ends.
        if (_ready && value is not null)
            _ = LoadAsync(CancellationToken.None);
    }

    /// <summary>
    /// Only re-filters the loaded entries; no new load is started.
    /// </summary>
    partial void OnSelectedFilterChanged(HistoryFilter? value) => ApplyFilter();

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // A second call while loading returns at once instead of running in parallel.
        if (IsLoading)
            return;

        IsLoading = true;
        ErrorMessage = null;
        // Remembered to detect a period change while the load is running.
        var period = SelectedPeriod;

        try
        {
            var days = (SelectedPeriod ?? Periods[1]).Days;
            // With 7 days this asks for entries since now minus 7 days in UTC; "Alles" passes
            // null, meaning no lower bound.
            DateTimeOffset? since = days is null ? null : DateTimeOffset.UtcNow.AddDays(-days.Value);
            Apply(await _history.GetAsync(since, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being shown as an error; the
            // finally block still clears IsLoading.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Verlauf konnte nicht geladen werden");
            ErrorMessage = "Der Verlauf konnte nicht geladen werden: " + ex.Message;
        }
        finally
        {
            // Cleared before the follow-up load below, otherwise the guard at the top would make
            // that call return immediately.
            IsLoading = false;
        }

        // A period chosen while this load ran is loaded now.
        if (SelectedPeriod != period)
            await LoadAsync(cancellationToken);
    }

    public void Apply(IReadOnlyList<HistoryEntry> entries)
    {
        // Replaces the entries and reapplies the current area filter.
        AllEntries = entries;
        ApplyFilter();
    }

    // One page built from what is on screen: when, area, what happened, the detail, the source.
    public ReportTable BuildTable(DateTimeOffset createdAt)
    {
        // A problem entry outside the Fehler category gets a marker, e.g. a failed installation
        // reads "Installation (Fehler)"; Fehler entries are not marked twice.
        var rows = FilteredEntries
            .Select(entry => (IReadOnlyList<string>)
            [
                DiagnosticsViewModel.Format(entry.Date),
                HistoryItemViewModel.Label(entry.Category) + (entry.IsProblem && entry.Category != HistoryCategory.Problem ? " (Fehler)" : ""),
                entry.Title,
                entry.Detail,
                entry.Source,
            ])
            .ToList();

        var period = SelectedPeriod ?? Periods[1];
        var scope = period.Days is { } days ? $"Letzte {days} Tage" : "Gesamter Verlauf";

        // The subtitle reads e.g. "Letzte 30 Tage · Bereich: Alle · 12 Einträge".
        return new ReportTable(
            "TreiberPilot – Verlauf",
            $"{scope} · Bereich: {(SelectedFilter ?? Filters[0]).Label} · {Entries(rows.Count)}",
            ["Zeitpunkt", "Bereich", "Ereignis", "Einzelheiten", "Quelle"],
            rows,
            [
                // The two things an Änderungsbericht should be careful about.
                "Geräteänderungen erkennt TreiberPilot nur bei einer Geräteerfassung; Änderungen dazwischen erscheinen beim nächsten Mal.",
                "Der Bericht enthält keinen Computernamen.",
            ],
            createdAt);
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool isExporting;

    [ObservableProperty]
    private string? lastExport;

    // Shown above the button, next to where the file lands.
    public string ReportsDirectory => _exporter.ReportsDirectory;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync(string? format)
    {
        // A null format does nothing.
        if (format is null)
            return;

        IsExporting = true;
        ErrorMessage = null;

        try
        {
            var table = BuildTable(DateTimeOffset.Now);
            // Whatever SaveTableAsync returns is kept for display.
            LastExport = await _exporter.SaveTableAsync(table, format, "TreiberPilot-Verlauf", "Verlauf");
        }
        catch (ProFeatureLockedException ex)
        {
            // Shown unchanged and not logged, unlike other failures.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Verlauf konnte nicht gespeichert werden");
            ErrorMessage = "Der Verlauf konnte nicht gespeichert werden: " + ex.Message;
        }
        finally
        {
            IsExporting = false;
        }
    }

    /// <summary>
    /// The format argument is ignored; exporting is blocked while loading or already exporting.
    /// </summary>
    private bool CanExport(string? _) => !IsExporting && !IsLoading;

    [RelayCommand]
    private void OpenReports()
    {
        // Created first so the folder can be opened even before any report was saved.
        Directory.CreateDirectory(_exporter.ReportsDirectory);
        _dialogs.OpenFolder(_exporter.ReportsDirectory);
    }

    protected override Task OnNavigatedToAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync(CancellationToken.None);

    /// <summary>
    /// Both flags are wired to refresh the command states when they change.
    /// </summary>
    private bool CanRefresh() => !IsLoading;

    private void ApplyFilter()
    {
        // Rebuilt completely on every filter or data change.
        Items.Clear();
        var filter = SelectedFilter ?? Filters[0];

        // A null category set lets every entry through; "Installationen" admits both Installation
        // and Restore.
        foreach (var entry in AllEntries.Where(entry => filter.Categories is null || filter.Categories.Contains(entry.Category)))
            Items.Add(new HistoryItemViewModel(entry));

        HasItems = Items.Count > 0;

        // Counted over all loaded entries, not just the filtered ones.
        var problems = AllEntries.Count(entry => entry.IsProblem);
        var scope = (SelectedPeriod ?? Periods[1]).Days is { } days ? $"in den letzten {days} Tagen" : "insgesamt";

        // With 12 entries, 3 of them problems, 30 days and the Fehler filter showing 2: "12
        // Einträge in den letzten 30 Tagen, davon 3 Fehler oder fehlgeschlagene Vorgänge.
        // Angezeigt: 2 (Fehler)."
        SummaryText = AllEntries.Count == 0
            ? $"Keine Einträge {scope}."
            : $"{Entries(AllEntries.Count)} {scope}, davon {problems} Fehler oder fehlgeschlagene Vorgänge."
              + (filter.Categories is null ? "" : $" Angezeigt: {Items.Count} ({filter.Label}).");
    }

    /// <summary>
    /// Only the count 1 uses the singular.
    /// </summary>
    public static string Entries(int count) => count is 1 ? "1 Eintrag" : $"{count} Einträge";
}

public sealed class HistoryItemViewModel
{
    public HistoryItemViewModel(HistoryEntry entry)
    {
        Entry = entry;
        TimeText = DiagnosticsViewModel.Format(entry.Date);
        // A problem entry always gets the "Problem" badge. Otherwise driver changes, installations
        // and restores read "Update", non-problem Fehler and backup entries read "Ok", and all
        // other categories read "Neutral".
        Badge = entry.IsProblem
            ? new StatusBadgeViewModel("Problem", Label(entry.Category))
            : entry.Category switch
            {
                HistoryCategory.DriverChange or HistoryCategory.Installation or HistoryCategory.Restore
                    => new StatusBadgeViewModel("Update", Label(entry.Category)),
                HistoryCategory.Problem or HistoryCategory.Backup => new StatusBadgeViewModel("Ok", Label(entry.Category)),
                _ => new StatusBadgeViewModel("Neutral", Label(entry.Category)),
            };
    }

    public HistoryEntry Entry { get; }
    public string TimeText { get; }
    public StatusBadgeViewModel Badge { get; }

    /// <summary>
    /// Report and any unlisted category fall through to "Bericht".
    /// </summary>
    public static string Label(HistoryCategory category) => category switch
    {
        HistoryCategory.Device => "Gerät",
        HistoryCategory.DriverChange => "Treiberwechsel",
        HistoryCategory.Problem => "Fehler",
        HistoryCategory.Installation => "Installation",
        HistoryCategory.Restore => "Wiederherstellung",
        HistoryCategory.Backup => "Sicherung",
        HistoryCategory.Scan => "Scan",
        _ => "Bericht",
    };
}
