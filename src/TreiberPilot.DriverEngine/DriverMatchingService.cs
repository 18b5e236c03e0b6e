using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using Microsoft.Extensions.Logging;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Merges every <see cref="IDriverSource"/> into one ranked candidate list per device.
/// Local drivers are always present; each online source is asked independently so that
/// one failing provider never takes the others down. Results are cached until
/// <see cref="PrepareAsync"/> is called again, so a scan does not query twice.
/// </summary>
/// <remarks>Adding another source means registering one more <see cref="IDriverSource"/>;
/// nothing here, in the application layer or in the UI has to change.</remarks>
public sealed class DriverMatchingService : IDriverMatchingService
{
    /// <summary>What the user sees instead of a silent «no online results» when the switch is off.</summary>
    public const string DisabledMessage = "Nicht abgefragt – die Online-Suche ist ausgeschaltet.";

    private readonly IDeviceDriverMatchSource _local;
    private readonly IReadOnlyList<IDriverSource> _sources;
    private readonly ISettingsService _settings;
    private readonly IDriverCatalogService? _catalog;
    private readonly ILogger<DriverMatchingService> _logger;

    private DeviceDriverMatchResult? _snapshot;
    private IReadOnlyList<DriverSourceResult> _online = Array.Empty<DriverSourceResult>();

    public DriverMatchingService(
        IDeviceDriverMatchSource local,
        IEnumerable<IDriverSource> sources,
        ISettingsService settings,
        ILogger<DriverMatchingService> logger,
        IDriverCatalogService? catalog = null)
    {
        _local = local;
        // Materialised once because the sources are counted, joined and enumerated several times
        // per preparation.
        _sources = sources.ToList();
        _settings = settings;
        _catalog = catalog;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MatchingPreparation> PrepareAsync(
        IReadOnlyList<HardwareDevice> devices,
        IProgress<string>? status,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(devices);

        status?.Report("Passende Treiber im Windows-Treiberspeicher werden ermittelt …");

        // Local first: it never fails the whole preparation.
        var local = await _local.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Kept even when the local store is unavailable, so a later FindCandidatesAsync does not
        // prepare again.
        _snapshot = local;
        string? localProblem = null;
        if (!local.IsAvailable)
        {
            _logger.LogWarning("Lokale Treiberzuordnung nicht verfügbar: {Message}", local.Message);
            localProblem = local.Message ?? "Die passenden Treiber konnten nicht ermittelt werden.";
        }
        else
        {
            _logger.LogInformation("Lokale Treiberzuordnung: {Devices} Geräte gelesen.", local.CandidatesByDevice.Count);
        }

        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With the switch off or no sources registered, every source is reported as Disabled; with
        // zero sources that list is empty.
        if (!settings.AllowOnlineDriverSearch || _sources.Count == 0)
        {
            // Cleared so candidates from an earlier online search do not reach FindCandidatesAsync
            // after the switch is turned off.
            _online = Array.Empty<DriverSourceResult>();
            return new MatchingPreparation(
                localProblem,
                _sources.Select(s => new DriverSourceStatus(
                    s.SourceName, DriverSourceState.Disabled, DisabledMessage, 0, TimeSpan.Zero)).ToList(),
                settings.AllowOnlineDriverSearch);
        }

        // The verb follows the source count: one source gives "A wird abgefragt", two give "A und
        // B werden abgefragt".
        status?.Report(string.Join(" und ", _sources.Select(s => s.SourceName))
            + (_sources.Count == 1 ? " wird" : " werden") + " abgefragt … (das kann bei Windows Update einige Minuten dauern)");

        // Only devices Windows currently knows about can be updated.
        var present = devices.Where(d => d.IsPresent).ToList();
        // All sources run concurrently; SearchSafeAsync turns their failures into results, so only
        // cancellation can make this await throw.
        var results = await Task.WhenAll(_sources.Select(s => SearchSafeAsync(s, present, cancellationToken)))
            .ConfigureAwait(false);
        // Replaced only after every source has finished, so a cancelled search leaves the previous
        // online results in place.
        _online = results;

        // Learn from every named driver – but only what the network reported, never the
        // combined picture: the local store must not make the update list look confirmed.
        if (_catalog is not null)
        {
            await _catalog.RecordAsync(results, cancellationToken).ConfigureAwait(false);
        }

        return new MatchingPreparation(
            localProblem,
            results.Select(r => r.ToStatus()).ToList(),
            true);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DriverCandidate>> FindCandidatesAsync(
        HardwareDevice device,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (_snapshot is null)
        {
            // Preparing for this single device means the online results then cover only it; other
            // devices get local candidates until PrepareAsync runs again.
            await PrepareAsync([device], null, cancellationToken).ConfigureAwait(false);
        }

        var merged = new List<DriverCandidate>();
        // Safe to dereference: PrepareAsync assigns the snapshot right after reading the local
        // store, or it throws.
        if (_snapshot!.CandidatesByDevice.TryGetValue(device.Id, out var local))
        {
            merged.AddRange(local);
        }

        // Local candidates come first, then each source in registration order; nothing is
        // de-duplicated before ranking.
        foreach (var result in _online)
        {
            if (result.CandidatesByDevice.TryGetValue(device.Id, out var forDevice))
            {
                merged.AddRange(forDevice);
            }
        }

        // Verdicts are comparative (a driver one test marks as bad, another calls acceptable),
        // so they are settled here against the device's whole candidate set instead of being
        // judged once per source model.
        return DriverCandidateRanker.Rank(merged.Select(c => DriverCompatibilityAnalyzer.Assess(device, c)));
    }

    /// <summary>Runs one source, turning an unexpected failure into a failed result.</summary>
    private async Task<DriverSourceResult> SearchSafeAsync(
        IDriverSource source,
        IReadOnlyList<HardwareDevice> devices,
        CancellationToken cancellationToken)
    {
        // Cancellation is not caught, so it ends the whole preparation instead of showing up as a
        // connection error.
        try
        {
            var result = await source.SearchAsync(devices, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Quelle {Source}: {State}, {Count} Kandidaten.",
                source.SourceName, result.State, result.CandidateCount);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Quelle {Source} lieferte einen Fehler.", source.SourceName);
            return DriverSourceResult.Empty(
                source.SourceName,
                DriverSourceState.Failed,
                $"{source.SourceName} konnte nicht abgefragt werden. Details stehen im Protokoll.",
                default);
        }
    }
}
