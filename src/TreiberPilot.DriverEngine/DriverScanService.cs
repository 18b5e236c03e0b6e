/*
 * Runs one driver scan at a time. It refreshes the device and driver inventory, prepares the
 * matching sources, resolves a status for each device from its candidates, builds recommendations
 * and returns a ScanResult. Progress runs from 0.05, to a fixed 0.35 during source preparation, to
 * 0.45–0.95 while devices are evaluated, and ends at 1. Every run writes a history entry, whether
 * it succeeds, is cancelled or fails. IsScanning is reset and the gate released in finally, while
 * Current and ScanCompleted change only on success.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

public sealed class DriverScanService : IDriverScanService, IDisposable
{
    /// <summary>
    /// Single-slot gate: because it is waited on with a zero timeout, a concurrent second call is
    /// rejected rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IDriverInventoryService _inventory;
    private readonly IDriverMatchingService _matching;
    private readonly IScanHistoryRepository _history;
    private readonly TimeProvider _time;
    private readonly ILogger<DriverScanService> _logger;

    public DriverScanService(
        IDriverInventoryService inventory,
        IDriverMatchingService matching,
        IScanHistoryRepository history,
        TimeProvider time,
        ILogger<DriverScanService> logger)
    {
        _inventory = inventory;
        _matching = matching;
        _history = history;
        _time = time;
        _logger = logger;
    }

    public ScanResult? Current { get; private set; }

    public bool IsScanning { get; private set; }

    public event EventHandler<ScanResult>? ScanCompleted;

    public Task<ScanResult> ScanAsync(CancellationToken cancellationToken) =>
        ScanAsync(null, cancellationToken);

    public async Task<ScanResult> ScanAsync(
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // WaitAsync(0) returns false at once if another scan holds the gate. The throw sits before
        // the try, so finally never releases a slot this call did not take.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new TreiberPilotException("Es läuft bereits ein Treiberscan.");
        }

        IsScanning = true;
        // Wall-clock start for the record, plus a monotonic timestamp so that GetElapsedTime
        // yields a duration unaffected by clock changes.
        var startedAt = _time.GetUtcNow();
        var started = _time.GetTimestamp();

        try
        {
            progress?.Report(new ScanProgress(
                "Geräte und installierte Treiber werden erkannt …",
                0.05));

            var inventory = await _inventory.RefreshAsync(cancellationToken).ConfigureAwait(false);

            var problems = new List<string>();
            // Each online preparation step message is reported at a fixed 0.35. This stays null
            // when the caller passed no progress.
            var onlineProgress = progress is null ? null : new InlineProgress<string>(step =>
                progress.Report(new ScanProgress(step, 0.35)));

            // All devices are handed over once, before any per-device candidate lookup.
            MatchingPreparation preparation = await _matching.PrepareAsync(
                    inventory.Entries.Select(static entry => entry.Device).ToList(),
                    onlineProgress,
                    cancellationToken)
                .ConfigureAwait(false);

            if (preparation.LocalProblem is not null)
            {
                problems.Add(preparation.LocalProblem);
            }

            // Only Failed, Unavailable or TimedOut sources become problems, formatted as
            // "SourceName: Message".
            problems.AddRange(preparation.Sources
                .Where(static source => source.State is DriverSourceState.Failed or DriverSourceState.Unavailable or DriverSourceState.TimedOut)
                .Select(static source => $"{source.SourceName}: {source.Message}"));

            // Tells each resolution whether online search was enabled and whether it actually ran.
            var context = new ScanContext(preparation.OnlineSearched, preparation.OnlineSearchEnabled);
            var findings = new List<ScanFinding>(inventory.Entries.Count);

            for (var index = 0; index < inventory.Entries.Count; index++)
            {
                // Checked before each device, so cancellation takes effect between candidate
                // lookups.
                cancellationToken.ThrowIfCancellationRequested();

                var entry = inventory.Entries[index];
                IReadOnlyList<DriverCandidate> candidates = await _matching
                    .FindCandidatesAsync(entry.Device, cancellationToken)
                    .ConfigureAwait(false);

                findings.Add(DriverStatusResolver.Resolve(
                    entry.Device,
                    entry.Driver,
                    candidates,
                    preparation.LocalProblem,
                    context));

                // Reports on indices 0, 20, 40 and so on. With 100 entries, index 20 gives 0.45 +
                // 0.50 × 20 / 100 = 0.55. Math.Max guards the division against a zero count.
                if (index % 20 == 0)
                {
                    progress?.Report(new ScanProgress(
                        string.Create(
                            CultureInfo.CurrentCulture,
                            $"Treiber werden bewertet ({index + 1} von {inventory.Entries.Count}) …"),
                        0.45d + (0.50d * index / Math.Max(1, inventory.Entries.Count))));
                }
            }

            IReadOnlyList<DriverRecommendation> recommendations =
                DriverRecommendationService.Create(findings);

            // A local problem or any failed, blocked or timed-out source downgrades the outcome
            // without aborting the scan.
            var outcome = problems.Count == 0
                ? OperationOutcome.Succeeded
                : OperationOutcome.PartiallySucceeded;

            var result = new ScanResult(
                startedAt,
                _time.GetElapsedTime(started),
                outcome,
                findings,
                recommendations,
                problems,
                preparation.Sources,
                preparation.OnlineSearchEnabled);

            // SaveHistoryAsync swallows its own errors, so a storage failure cannot turn a
            // finished scan into a failed one.
            await SaveHistoryAsync(ScanHistoryEntry.From(result)).ConfigureAwait(false);

            _logger.LogInformation(
                "Treiberscan: {Devices} Geräte, {Updates} Empfehlungen, {Current} aktuell, {Missing} fehlend, {Error} fehlerhaft, {Unknown} unbekannt, {Verification} Prüfung erforderlich ({Duration} ms).",
                findings.Count,
                recommendations.Count,
                result.Count(DriverStatus.Current),
                result.Count(DriverStatus.Missing),
                result.Count(DriverStatus.Error),
                result.Count(DriverStatus.Unknown),
                result.Count(DriverStatus.VerificationRequired),
                (long)result.Duration.TotalMilliseconds);

            // Current is set before the event is raised, so handlers that read it see the new
            // result. Handlers run synchronously while the gate is still held.
            Current = result;
            progress?.Report(new ScanProgress("Scan abgeschlossen.", 1));
            ScanCompleted?.Invoke(this, result);

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as Cancelled without an error log entry, then rethrown to
            // the caller.
            await SaveHistoryAsync(Failed(
                startedAt,
                started,
                OperationOutcome.Cancelled,
                "Der Scan wurde abgebrochen.")).ConfigureAwait(false);

            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Treiberscan fehlgeschlagen.");

            // The message points to the log because the exception itself is not stored in history.
            await SaveHistoryAsync(Failed(
                startedAt,
                started,
                OperationOutcome.Failed,
                "Der Scan ist fehlgeschlagen. Details stehen im Protokoll.")).ConfigureAwait(false);

            throw;
        }
        finally
        {
            IsScanning = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds a minimal history entry for cancelled or failed runs, measuring the duration at the
    /// moment of failure.
    /// </summary>
    private ScanHistoryEntry Failed(
        DateTimeOffset startedAt,
        long started,
        OperationOutcome outcome,
        string message) => new()
        {
            ScanDate = startedAt,
            Duration = _time.GetElapsedTime(started),
            Outcome = outcome,
            Message = message,
        };

    private async Task SaveHistoryAsync(ScanHistoryEntry entry)
    {
        try
        {
            // CancellationToken.None lets a cancelled scan's history entry still be written after
            // the scan's own token has fired.
            await _history.AddAsync(entry, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Scanverlauf konnte nicht gespeichert werden.");
        }
    }

    /// <summary>
    /// Disposing the gate while a scan is running would make the Release in finally throw, so this
    /// is only safe once no scan is in progress.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    // Adapts an Action<T> to IProgress<T> without committing to the SynchronizationContext behavior of async flow.
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
