/*
 * View model for a diagnostics page that builds a report for the selected number of days, shows it
 * and runs system check and repair tools. AnalyzeAsync asks the diagnostic service for a report,
 * and Show stores it in _report and rebuilds the tiles and the bound lists from it. ExportAsync
 * works only on that stored report, so it does nothing until an analysis has succeeded.
 * OpenDeviceAsync resolves an instance id against the current hardware inventory and opens the
 * device details page. RunToolAsync runs a tool through the tools service, and OnNavigatedToAsync
 * enables or disables every tool item from the service state.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Die Seite „Diagnose“: wertet Ereignisprotokolle, Gerätefehler, Bluescreens und Treiberwechsel
/// eines Zeitraums aus, speichert den Bericht und startet SFC und DISM über den Dienst.
/// </summary>
public sealed partial class DiagnosticsViewModel : PageViewModel
{
    private readonly IDiagnosticService _diagnostics;
    private readonly IDiagnosticReportGenerator _reports;
    private readonly ISystemToolsService _tools;
    private readonly IReportExporter _exporter;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;
    private readonly IHardwareInventoryService _inventory;
    private readonly DeviceDetailsViewModel _details;
    private readonly ILogger<DiagnosticsViewModel> _logger;
    /// <summary>
    /// Stays null until the first successful analysis and is replaced by each later one;
    /// ExportAsync returns early while it is null.
    /// </summary>
    private DiagnosticReport? _report;

    public DiagnosticsViewModel(IDiagnosticService diagnostics, IDiagnosticReportGenerator reports, ISystemToolsService tools,
        IReportExporter exporter, IDialogService dialogs, INavigationService navigation, IHardwareInventoryService inventory,
        DeviceDetailsViewModel details, ILogger<DiagnosticsViewModel> logger)
    {
        _diagnostics = diagnostics;
        _reports = reports;
        _tools = tools;
        _exporter = exporter;
        _dialogs = dialogs;
        _navigation = navigation;
        _inventory = inventory;
        _details = details;
        _logger = logger;
        // Periods is set by its property initializer before the constructor body runs, so index 1
        // picks the 30-day entry as the default.
        SelectedPeriod = Periods[1];
        // Every item shares the single RunToolCommand generated from RunToolAsync and carries its
        // tool value and a German description; the three checking tools are listed before the two
        // repairing ones.
        SystemTools =
        [
            new(SystemTool.SfcVerify, "Prüft die geschützten Windows-Systemdateien, ohne etwas zu ändern.", RunToolCommand),
            new(SystemTool.DismCheckHealth, "Fragt ab, ob Windows im Komponentenspeicher bereits Schäden vermerkt hat.", RunToolCommand),
            new(SystemTool.DismScanHealth, "Durchsucht den Komponentenspeicher gründlich nach Schäden.", RunToolCommand),
            new(SystemTool.SfcRepair, "Ersetzt beschädigte Systemdateien durch intakte Kopien.", RunToolCommand),
            new(SystemTool.DismRestoreHealth, "Repariert den Komponentenspeicher, bei Bedarf über Windows Update.", RunToolCommand),
        ];
    }

    public override string Title => "Diagnose";

    public IReadOnlyList<DiagnosticPeriod> Periods { get; } =
    [
        new(7, "Letzte 7 Tage"),
        new(30, "Letzte 30 Tage"),
        new(90, "Letzte 90 Tage"),
    ];

    public ObservableCollection<DiagnosticTileViewModel> Tiles { get; } = [];
    public ObservableCollection<DiagnosticFindingItemViewModel> Findings { get; } = [];
    public ObservableCollection<DeviceErrorItemViewModel> DeviceErrors { get; } = [];
    public ObservableCollection<DiagnosticEventItemViewModel> Events { get; } = [];
    public ObservableCollection<TimelineItemViewModel> Timeline { get; } = [];
    public IReadOnlyList<SystemToolItemViewModel> SystemTools { get; }

    [ObservableProperty] private DiagnosticPeriod _selectedPeriod;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _hasReport;
    [ObservableProperty] private string? _limitationsText;
    [ObservableProperty] private string? _lastExport;
    [ObservableProperty] private SystemToolResultViewModel? _toolResult;
    [ObservableProperty] private string? _toolProgress;

    /// <summary>
    /// "g" gives the short date with the short time, after converting to the local time zone, in
    /// the current culture.
    /// </summary>
    public static string Format(DateTimeOffset time) => time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Maps a severity to a badge style key and a German label; any severity not listed here falls
    /// through to Neutral and "Info".
    /// </summary>
    public static StatusBadgeViewModel SeverityBadge(DiagnosticSeverity severity) => severity switch
    {
        DiagnosticSeverity.Critical => new StatusBadgeViewModel("Problem", "Kritisch"),
        DiagnosticSeverity.Error => new StatusBadgeViewModel("Problem", "Fehler"),
        DiagnosticSeverity.Warning => new StatusBadgeViewModel("Check", "Warnung"),
        DiagnosticSeverity.Notice => new StatusBadgeViewModel("Check", "Hinweis"),
        _ => new StatusBadgeViewModel("Neutral", "Info"),
    };

    /// <summary>
    /// Anything other than Fact or Indication is shown as "Annahme".
    /// </summary>
    public static StatusBadgeViewModel EvidenceBadge(EvidenceLevel evidence) => evidence switch
    {
        EvidenceLevel.Fact => new StatusBadgeViewModel("Ok", "Fakt"),
        EvidenceLevel.Indication => new StatusBadgeViewModel("Check", "Indiz"),
        _ => new StatusBadgeViewModel("Neutral", "Annahme"),
    };

    /// <summary>
    /// The toolkit turns this into an async command whose CancellationToken comes from the
    /// command's cancellation.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Minidumps are always included. Progress<string> captures the current synchronization
            // context when it is created, so progress texts are posted back to the thread that
            // started the command.
            var report = await _diagnostics.AnalyzeAsync(new DiagnosticOptions(SelectedPeriod.Days, IncludeMinidumps: true),
                new Progress<string>(text => ProgressText = text), cancellationToken);
            Show(report);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it leaves the method without logging or
            // an error message.
            _logger.LogError(exception, "Diagnose fehlgeschlagen.");
            ErrorMessage = "Die Diagnose konnte nicht erstellt werden. Details stehen im Protokoll.";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag and the progress
            // text are always reset.
            IsBusy = false;
            ProgressText = null;
        }
    }

    /// <summary>Saves the report as HTML, text or JSON; the form for an AI analysis goes to the clipboard.</summary>
    [RelayCommand]
    private async Task ExportAsync(string? format)
    {
        if (_report is null)
        {
            return;
        }

        // The "ki" format copies the AI text instead of saving a file. CopyToClipboard returning
        // false leads to the retry message.
        if (format == "ki")
        {
            if (_dialogs.CopyToClipboard(_reports.ToAiText(_report)))
            {
                _dialogs.ShowInfo("Text für KI-Analyse", "Der Diagnosetext ist in der Zwischenablage. Füge ihn in den KI-Assistenten oder deinen Forenbeitrag ein.");
            }
            else
            {
                _dialogs.ShowError("Text für KI-Analyse", "Die Zwischenablage ist gerade belegt. Bitte versuche es gleich noch einmal.");
            }

            return;
        }

        // Any other value, including null, falls back to HTML; for example, "pdf" saves an .html
        // file.
        var (content, extension) = format switch
        {
            "txt" => (_reports.ToText(_report), "txt"),
            "json" => (_reports.ToJson(_report), "json"),
            _ => (_reports.ToHtml(_report), "html"),
        };
        try
        {
            // The report's creation time is passed along with the content, and the value the
            // exporter returns is shown as LastExport.
            LastExport = await _exporter.SaveTextAsync(content, extension, "Diagnose", "Diagnosebericht", _report.CreatedAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or TreiberPilot.Core.Exceptions.ProFeatureLockedException)
        {
            // Only I/O, access and locked-feature errors are caught here; any other exception
            // leaves the command.
            _dialogs.ShowError("Bericht nicht gespeichert", exception.Message);
        }
    }

    [RelayCommand]
    private Task OpenDeviceAsync(string instanceId)
    {
        // Looks the id up case-insensitively in the current inventory snapshot. If the device is
        // not found there, the command completes without doing anything.
        var device = _inventory.Current.Devices.FirstOrDefault(d => string.Equals(d.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            return Task.CompletedTask;
        }

        // The details view model is filled before navigating, together with this view model's
        // type.
        _details.Show(device, typeof(DiagnosticsViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    /// <summary>A repairing tool changes system files, so it runs only after two confirmations.</summary>
    [RelayCommand]
    private async Task RunToolAsync(SystemTool tool, CancellationToken cancellationToken)
    {
        var name = SystemToolDefinitions.DisplayName(tool);
        var repair = SystemToolDefinitions.IsRepair(tool);
        // Because && short-circuits, the second dialog appears only after the first is confirmed,
        // and declining either one returns before anything runs. Tools that do not repair skip
        // both confirmations.
        if (repair && !(_dialogs.Confirm(name, $"{name} verändert Windows-Systemdateien. Dauer: {SystemToolDefinitions.ExpectedDuration(tool)}. Fortfahren?")
                        && _dialogs.Confirm(name, "Bitte bestätige die Reparatur ein zweites Mal. Schließe vorher andere Programme.")))
        {
            return;
        }

        // Clears the previous result so it is not shown next to a new run.
        ToolResult = null;
        try
        {
            // No catch here: failures propagate out of the command, while finally still clears the
            // progress text.
            var result = await _tools.RunToolAsync(tool, repair, new Progress<string>(text => ToolProgress = text), cancellationToken);
            ToolResult = new SystemToolResultViewModel(result);
        }
        finally
        {
            ToolProgress = null;
        }
    }

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Queried on every navigation to the page; tools count as available only when the state is
        // Running, and any other state disables all of them.
        var state = await _tools.GetServiceStateAsync(cancellationToken);
        foreach (var tool in SystemTools)
        {
            tool.ServiceAvailable = state == InstallationServiceState.Running;
        }
    }

    private void Show(DiagnosticReport report)
    {
        _report = report;
        HasReport = true;
        Tiles.Clear();
        // Each tile shows a count in the current culture with status Ok at zero and Check or
        // Problem otherwise; for example, 3 bluescreens show "3" with Problem. The events tile is
        // always Neutral.
        Tiles.Add(new("Befunde", report.Findings.Count.ToString(CultureInfo.CurrentCulture), report.Findings.Count == 0 ? "Ok" : "Check", "\uE9D9"));
        Tiles.Add(new("Gerätefehler", report.DeviceErrors.Count.ToString(CultureInfo.CurrentCulture), report.DeviceErrors.Count == 0 ? "Ok" : "Problem", "\uE7BA"));
        Tiles.Add(new("Bluescreens", report.BlueScreens.Count.ToString(CultureInfo.CurrentCulture), report.BlueScreens.Count == 0 ? "Ok" : "Problem", "\uE783"));
        Tiles.Add(new("Ereignisse", report.Events.Count.ToString(CultureInfo.CurrentCulture), "Neutral", "\uE81C"));
        // Findings without a device instance id get a null command, so no device can be opened
        // from them.
        Replace(Findings, report.Findings.Select(f => new DiagnosticFindingItemViewModel(f, f.DeviceInstanceId is null ? null : OpenDeviceCommand)));
        Replace(DeviceErrors, report.DeviceErrors.Select(d => new DeviceErrorItemViewModel(d, OpenDeviceCommand)));
        Replace(Events, report.Events.Select(e => new DiagnosticEventItemViewModel(e)));
        Replace(Timeline, report.Timeline.Select(t => new TimelineItemViewModel(t)));
        // Limitations are joined with spaces; an empty list leaves the text null.
        LimitationsText = report.Limitations.Count == 0 ? null : string.Join(" ", report.Limitations);
    }

    /// <summary>
    /// Clears the collection and then adds items one at a time, so bound views keep the same
    /// collection instance and see a reset followed by one add per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }
}
