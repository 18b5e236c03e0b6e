using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Der Wartungslauf für den geplanten Start. <see cref="MaintenanceScheduleService"/> leitet mit
/// <see cref="PlanDays"/> aus denselben Einstellungen ab, wie oft die geplante Aufgabe läuft.
///
/// Der Lauf holt sich selbst, was er braucht, statt die fertigen Ergebnisse per Parameter durchzureichen:
/// er prüft die Fälligkeit selbst, scannt die vollständige Geräteliste (der scope-lose Aufruf
/// bewahrt die Watchlist-Vollständigkeit) und führt den Watchlist-Abgleich aus.
/// </summary>
public sealed class MaintenanceRunner : IMaintenanceRunner
{
    /// <summary>
    /// Minuten Spielraum, innerhalb dessen ein Lauf zählt, als wäre das Intervall abgelaufen.
    /// <para>
    /// Ohne diesen Spielraum würde ein Lauf, der wenige Minuten vor Ablauf des Intervalls startet, liegen
    /// bleiben und der Scan erst bei einem späteren Start laufen.
    /// </para>
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(30);

    private readonly IDriverScanService _scan;
    private readonly IWatchlistService _watchlist;
    private readonly ISettingsService _settings;
    private readonly IScanHistoryRepository _history;
    private readonly TimeProvider _time;
    private readonly ILogger<MaintenanceRunner> _logger;

    /// <summary>
    /// Ohne Pro-Freischaltung ist die Zeitplanung gesperrt. Bei <see langword="null"/> findet keine
    /// Lizenzprüfung statt; geprüft wird also genau dort, wo das Feature genutzt wird, nicht an jedem
    /// beliebigen Aufrufer.
    /// </summary>
    private readonly ILicenseService? _license;

    public MaintenanceRunner(IDriverScanService scan, IWatchlistService watchlist, ISettingsService settings,
        IScanHistoryRepository history, TimeProvider time, ILogger<MaintenanceRunner> logger,
        ILicenseService? license = null)
    {
        _license = license;
        _scan = scan;
        _watchlist = watchlist;
        _settings = settings;
        _history = history;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Prüft, ob ein Lauf für den gewählten Zeitplan fällig ist.
    /// </summary>
    /// <param name="schedule">Der gewählte Zeitplan.</param>
    /// <param name="lastScan">Start des letzten Scans, oder <see langword="null"/>, wenn noch keiner lief.</param>
    /// <param name="now">Der aktuelle Zeitpunkt.</param>
    /// <returns><see langword="true"/>, wenn gescannt werden sollte.</returns>
    public static bool IsScanDue(ScanSchedule schedule, DateTimeOffset? lastScan, DateTimeOffset now)
    {
        // A schedule without an interval is off, and such a schedule is never due.
        var interval = WatchlistService.IntervalFor(schedule);
        if (interval is not { } span)
        {
            return false;
        }

        // With no earlier scan the run is due at once. For example, with a 24-hour interval and a
        // last scan 23 h 40 min ago: 23:40 ≥ 24:00 − 0:30, so the scan is due.
        return lastScan is not { } last || now - last >= span - Tolerance;
    }

    /// <summary>
    /// Leitet aus den Einstellungen die Tage ab, nach denen die geplante Aufgabe läuft. Die Angabe ist nur
    /// die obere Grenze; ob tatsächlich gescannt wird, entscheidet die Fälligkeitsprüfung im Lauf selbst.
    /// </summary>
    /// <remarks>
    /// Es zählt der kürzere der beiden Zeitpläne. Die Beobachtungsliste fließt nur mit hinein,
    /// wenn tatsächlich Geräte beobachtet werden.
    /// </remarks>
    /// <param name="settings">Die heutigen Einstellungen.</param>
    /// <param name="watchedDevices">Anzahl beobachteter Geräte.</param>
    /// <returns>Die Tage des kürzesten Rhythmus, oder <see langword="null"/>, wenn niemand etwas geplant hat.</returns>
    public static int? PlanDays(AppSettings settings, int watchedDevices)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var scanSpan = WatchlistService.IntervalFor(settings.ScanSchedule);
        // With no watched devices, the watchlist interval is ignored, even if one is set.
        var watchlistSpan = watchedDevices > 0 ? WatchlistService.IntervalFor(settings.WatchlistInterval) : null;
        // The cast truncates to whole days. Example: a weekly scan plus a daily watchlist with
        // watched devices gives 1. The same settings with no watched devices give 7. If neither
        // schedule has an interval, DefaultIfEmpty supplies 0, which becomes null.
        var days = new[] { scanSpan, watchlistSpan }
            .Where(t => t.HasValue)
            .Select(t => (int)t!.Value.TotalDays)
            .DefaultIfEmpty(0)
            .Min();

        return days > 0 ? days : null;
    }

    public async Task<MaintenanceRunResult> RunAsync(CancellationToken cancellationToken)
    {
        // The time is read once, before the licence check, so every result of this run carries the
        // same start time.
        var now = _time.GetUtcNow();

        // Die Zeitplanung ist Pro; ohne Freischaltung wird der Lauf ausgelassen, statt zu scannen.
        if (_license is not null && !_license.IsEnabled(ProFeature.ScheduledMaintenance))
        {
            _logger.LogInformation("Wartungslauf übersprungen: Zeitplanung ist eine Pro-Funktion und nicht freigeschaltet.");
            return new MaintenanceRunResult(now, null, null, ProFeatures.LockedMessage(ProFeature.ScheduledMaintenance));
        }

        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Only the newest scan record is needed. An empty history yields null, which makes the
        // scan due.
        var lastScan = (await _history.GetRecentAsync(1, cancellationToken).ConfigureAwait(false)).FirstOrDefault()?.ScanDate;

        var scanDue = IsScanDue(settings.ScanSchedule, lastScan, now);
        var watchlistDue = await _watchlist.IsDueAsync(cancellationToken).ConfigureAwait(false);

        if (!scanDue && !watchlistDue)
        {
            _logger.LogInformation("Wartungslauf: nichts fällig (Scan {Schedule}, letzter Scan {Last}).", settings.ScanSchedule, lastScan);
            return new MaintenanceRunResult(now, null, null, "Laut Einstellungen ist gerade nichts fällig.");
        }

        try
        {
            WatchlistCheckResult? watch = null;
            ScanResult? scan;

            if (watchlistDue)
            {
                // CheckAsync scannt die vollständige Liste (Watchlist-Vollständigkeit) und wertet gegen den
                // Bestand aus.
                watch = await _watchlist.CheckAsync(cancellationToken).ConfigureAwait(false);
                // The scan result comes from Current instead of a second scan. It can be null and
                // is reported even when the scheduled scan itself was not due.
                scan = _scan.Current;
            }
            else
            {
                // Der scope-lose Aufruf scannt immer die vollständige Geräteliste.
                scan = await _scan.ScanAsync(cancellationToken).ConfigureAwait(false);
            }

            _logger.LogInformation("Wartungslauf beendet: Scan {Scan}, Watchlist {Watch}.",
                scan is not null, watch is not null);
            // A null message marks a run that completed. The skip paths always set a message and
            // leave both results null.
            return new MaintenanceRunResult(now, scan, watch, null);
        }
        catch (TreiberPilotException ex)
        {
            // Ein Lauf, der an einer bekannten Ursache scheitert, wird als übersprungen gemeldet statt als
            // fehlgeschlagen.
            _logger.LogInformation("Wartungslauf übersprungen: {Reason}", ex.Message);
            // Only TreiberPilotException is turned into a skip. Cancellation and other exceptions
            // reach the caller.
            return new MaintenanceRunResult(now, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Baut die zurückhaltende Windows-Meldung zu einem Ergebnis. Nichts zu melden, wenn der Lauf nichts
    /// gebracht hat.
    /// </summary>
    /// <param name="result">Das Ergebnis des Laufs.</param>
    /// <returns>Die Meldung, oder <see langword="null"/>, wenn es nichts zu melden gibt.</returns>
    public static MaintenanceNotification? Describe(MaintenanceRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var culture = CultureInfo.CurrentCulture;
        var parts = new List<string>();

        if (result.Watchlist is { NewUpdates.Count: > 0 } watch)
        {
            parts.Add(watch.NewUpdates.Count == 1
                ? $"Watchlist: neuer Treiber für {watch.NewUpdates[0].Entry.DeviceName} ({watch.NewUpdates[0].Entry.LastOfferedVersion})."
                : string.Create(culture, $"Watchlist: neue Treiber für {watch.NewUpdates.Count} beobachtete Geräte."));
        }

        if (result.Scan is { } scan)
        {
            var updates = scan.Count(DriverStatus.UpdateAvailable);
            // Error and Missing both count as problems. For example, 2 with Error and 1 with
            // Missing give "3 Geräte haben ein Treiberproblem."
            var problems = scan.Count(DriverStatus.Error) + scan.Count(DriverStatus.Missing);
            if (updates > 0)
            {
                parts.Add(updates == 1
                    ? "Für 1 Gerät ist ein neuerer Treiber verfügbar."
                    : string.Create(culture, $"Für {updates} Geräte sind neuere Treiber verfügbar."));
            }

            if (problems > 0)
            {
                parts.Add(problems == 1
                    ? "1 Gerät hat ein Treiberproblem."
                    : string.Create(culture, $"{problems} Geräte haben ein Treiberproblem."));
            }
        }

        // Skipped runs and runs without findings produce no notification at all.
        return parts.Count is 0
            ? null
            : new MaintenanceNotification("TreiberPilot – Wartung",
                string.Join(" ", parts) + " Klicke hier, um die Ergebnisse zu öffnen. Installiert wird nichts automatisch.");
    }
}
