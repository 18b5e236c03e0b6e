/*
 * Loads the crash list for the Bluescreen page. The refresh command and navigation to the page
 * both run the same load. It reads the minidumps through the system tools service, runs a
 * diagnosis, and hands the events, dumps and timeline to BlueScreenAnalyzer. The resulting entries
 * replace the contents of Crashes, and Message explains an unavailable or empty result or a
 * failure.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Die Seite „Bluescreen“: die Speicherabbilder, die Windows nach Abstürzen gespeichert hat,
/// gelesen über den Dienst und erklärt vom Diagnoseteil.
/// </summary>
public sealed partial class BlueScreenViewModel : PageViewModel
{
    private readonly ISystemToolsService _tools;
    private readonly IDiagnosticService _diagnostics;
    private readonly ILogger<BlueScreenViewModel> _logger;

    public BlueScreenViewModel(ISystemToolsService tools, IDiagnosticService diagnostics, ILogger<BlueScreenViewModel> logger)
    {
        _tools = tools;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    public override string Title => "Bluescreen";

    /// <summary>One entry per crash, newest first, with its stop code explained.</summary>
    public ObservableCollection<BlueScreenEntry> Crashes { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _message;

    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    protected override Task OnNavigatedToAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        try
        {
            var dumps = await _tools.ReadMinidumpsAsync(cancellationToken);
            // The events and driver changes of the longest diagnosis period, as the Diagnose page reads them.
            var report = await _diagnostics.AnalyzeAsync(new DiagnosticOptions(90), null, cancellationToken);
            // The list is cleared only after both reads have succeeded, so a failure or
            // cancellation leaves the previous entries in place.
            Crashes.Clear();
            foreach (var crash in BlueScreenAnalyzer.Analyze(report.Events, dumps.Dumps, report.Timeline))
            {
                Crashes.Add(crash);
            }

            // Unavailable dumps take precedence even when events alone produced entries. The
            // no-crash text appears only for an empty list, and a filled list clears any earlier
            // message.
            Message = !dumps.Available ? dumps.Message
                : Crashes.Count == 0 ? "Windows hat keine Absturzabbilder gespeichert – kein Bluescreen bekannt."
                : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught, so it reaches the caller without setting a message. The
            // finally block still resets IsLoading.
            _logger.LogError(exception, "Minidumps konnten nicht gelesen werden.");
            Message = "Die Absturzabbilder konnten nicht gelesen werden. Details stehen im Protokoll.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
