using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Verwaltung und Prüfung beobachteter Geräte (Pro). Eine Prüfung nutzt den Treiber-Scan aus
/// <see cref="IDriverScanService"/> und schreibt das Ergebnis je Eintrag zurück.
/// </summary>
public sealed class WatchlistService(
    IWatchlistRepository repository,
    IDriverScanService scan,
    ISettingsService settings,
    TimeProvider time,
    ILogger<WatchlistService> logger,
    ILicenseService? license = null) : IWatchlistService
{
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public Task<IReadOnlyList<WatchlistEntry>> GetAsync(CancellationToken cancellationToken) =>
        repository.GetAllAsync(cancellationToken);

    /// <inheritdoc />
    public async Task SetWatchedAsync(HardwareDevice device, bool watched, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The instance ID is the key for adding, removing and matching, so blank IDs are rejected.
        if (string.IsNullOrWhiteSpace(device.DeviceInstanceId))
        {
            throw new ArgumentException("Das Gerät hat keine Instanz-ID.", nameof(device));
        }

        if (watched)
        {
            await repository.AddAsync(new WatchlistEntry(
                device.DeviceInstanceId,
                device.DeviceName,
                time.GetUtcNow()), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await repository.RemoveAsync(device.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        }

        logger.LogInformation(
            "Watchlist: {Device} {Action}.",
            device.DeviceName,
            watched ? "hinzugefügt" : "entfernt");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing licence service counts as licensed.
    /// </summary>
    private bool IsLicensed => license is null || license.IsEnabled(ProFeature.Watchlist);

    /// <summary>Prüfungsintervall eines Rhythmus; <c>null</c> ist „nur manuell".</summary>
    public static TimeSpan? IntervalFor(ScanSchedule schedule) => schedule switch
    {
        ScanSchedule.Daily => TimeSpan.FromDays(1),
        ScanSchedule.Weekly => TimeSpan.FromDays(7),
        ScanSchedule.Monthly => TimeSpan.FromDays(30),
        _ => null
    };

    /// <summary>
    /// Ist die Watchlist bei diesem Rhythmus fällig? Gerechnet wird mit einer halben Stunde Toleranz.
    /// Ein noch nie geprüfter Eintrag ist sofort fällig; eine leere Watchlist oder „nur manuell"
    /// ist nie fällig.
    /// </summary>
    public static bool IsDue(IReadOnlyList<WatchlistEntry> entries, ScanSchedule schedule, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0 || IntervalFor(schedule) is not { } interval)
        {
            return false;
        }
        // One due entry makes the whole list due, and a never-checked entry always counts as due.
        // With the half-hour tolerance, a weekly entry last checked 6 days 23 h 40 min ago is due,
        // because the threshold is 6 days 23 h 30 min.
        return entries.Any(e => e.LastCheckedAt is not { } lastChecked
            || now - lastChecked >= interval - TimeSpan.FromMinutes(30));
    }

    /// <summary>
    /// Bestimmt, ob die Watchlist nach dem eingestellten Rhythmus fällig ist; ohne Lizenz nie.
    /// </summary>
    /// <param name="cancellationToken">Zum Herunterfahren der Hintergrundprüfung.</param>
    public async Task<bool> IsDueAsync(CancellationToken cancellationToken)
    {
        // Without a licence this reports "not due", so CheckIfDueAsync never reaches the exception
        // thrown by CheckAsync.
        if (!IsLicensed)
        {
            return false;
        }
        var cfg = await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        var entries = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return IsDue(entries, cfg.WatchlistInterval, time.GetUtcNow());
    }

    /// <summary>
    /// Prüft die Watchlist nur, wenn sie fällig ist.
    /// </summary>
    /// <param name="cancellationToken">Zum Herunterfahren der Hintergrundprüfung.</param>
    /// <returns>Die neue Prüfung — oder <c>null</c>, falls noch nicht fällig.</returns>
    public async Task<WatchlistCheckResult?> CheckIfDueAsync(CancellationToken cancellationToken) =>
        await IsDueAsync(cancellationToken).ConfigureAwait(false) ? await CheckAsync(cancellationToken).ConfigureAwait(false) : null;

    /// <inheritdoc />
    public async Task<WatchlistCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        if (!IsLicensed)
        {
            throw new ProFeatureLockedException(ProFeature.Watchlist);
        }
        // Concurrent checks wait here rather than being skipped, so the repository updates do not
        // interleave. If the wait is cancelled, the exception is thrown before the try, so no
        // Release happens.
        await _checkLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // An empty watchlist returns without scanning, with OnlineSearched false and no
            // findings or errors.
            if (entries.Count == 0)
            {
                return new WatchlistCheckResult(time.GetUtcNow(), false, [], []);
            }

            var result = await scan.ScanAsync(cancellationToken).ConfigureAwait(false);
            var evaluated = Evaluate(entries, result, time.GetUtcNow());
            // Every entry is written back, including unplugged ones, so each LastCheckedAt
            // advances.
            await repository.UpdateAsync(
                evaluated.Findings.Select(f => f.Entry).ToList(),
                cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Watchlist geprüft: {Count} Geräte, {New} mit neuer Version, Online-Suche {Online}.",
                evaluated.Findings.Count,
                evaluated.NewUpdates.Count,
                evaluated.OnlineSearched ? "ja" : "nein");
            Changed?.Invoke(this, EventArgs.Empty);
            return evaluated;
        }
        finally
        {
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Gleicht die Watchlist mit einem Scan-Ergebnis ab. Eine angebotene Version wird nur dann
    /// gemeldet, wenn sie sich von der zuletzt gemeldeten unterscheidet; nicht angeschlossene
    /// Geräte werden ohne Status vermerkt.
    /// </summary>
    public static WatchlistCheckResult Evaluate(
        IReadOnlyList<WatchlistEntry> entries,
        ScanResult scan,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(scan);

        var findings = new List<WatchlistFinding>();
        foreach (var entry in entries)
        {
            // Matching is by instance ID, ignoring case. If the scan holds the same ID twice, the
            // first finding wins.
            var match = scan.Findings.FirstOrDefault(f =>
                string.Equals(f.Device.DeviceInstanceId, entry.DeviceInstanceId, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                // An unplugged device keeps its NotifiedVersion. Only the last-check fields are
                // cleared.
                findings.Add(new WatchlistFinding(
                    entry with
                    {
                        LastCheckedAt = now,
                        LastStatus = null,
                        LastOfferedVersion = null,
                        LastMessage = "Das Gerät war bei der Prüfung nicht angeschlossen."
                    },
                    false,
                    false));
                continue;
            }

            var offeredVersion = match.Status == DriverStatus.UpdateAvailable ? match.Candidate?.Version : null;
            // Only a version offered with UpdateAvailable that differs, ignoring case, from
            // NotifiedVersion is flagged. The same version on a later check is not flagged again.
            var notify = offeredVersion is not null
                         && !string.Equals(offeredVersion, entry.NotifiedVersion, StringComparison.OrdinalIgnoreCase);
            findings.Add(new WatchlistFinding(
                entry with
                {
                    DeviceName = match.Device.DeviceName,
                    LastCheckedAt = now,
                    LastStatus = match.Status,
                    LastOfferedVersion = match.Candidate?.Version,
                    LastMessage = match.Explanation,
                    NotifiedVersion = notify ? offeredVersion : entry.NotifiedVersion
                },
                true,
                notify));
        }
        return new WatchlistCheckResult(now, scan.OnlineSearched, findings, scan.Errors);
    }
}
