/*
 * Builds one read-only timeline of `HistoryEntry` items from five repositories: device history,
 * installations, backups, scans and reports. Device history and reports receive `since` and
 * `MaxPerSource` directly, while installations, backups and scans are fetched by count only and
 * then filtered in memory with the same lower bound. Every source call goes through `Read`, so a
 * failing source just contributes nothing, but cancellation still aborts the whole call. The
 * helper mappers and inline blocks turn each record into a title, a detail line, a source label,
 * an attention flag and an optional device id, and the combined list is sorted newest first.
 */
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Führt die einzelnen, bereits existierenden Aufzeichnungen (Geräte, Installationen, Sicherungen, Scans,
/// Berichte) nach Datum sortiert zu einer Zeitleiste zusammen. Die Quellen werden nur eingelesen, nie
/// verändert, und jede einzeln angefordert: eine einzelne Ausfallquelle <c>leert</c> nicht die ganze
/// Ansicht, sondern fehlt nur im übrigen Verlauf.
///
/// Quellen ohne kombinierte <c>GetAsync</c>-API (Installationen, Sicherungen, Scans) werden über ihr
/// <c>GetRecentAsync</c> gelesen und anschließend nach Datum gefiltert statt in der Abfrage eingegrenzt.
/// Die Obergrenze je Quelle deckelt dabei den Arbeitsspeicher, und das aktuellste Ereignis liegt immer
/// an der Spitze der Zeitleiste.
/// </summary>
public sealed class HistoryService : IHistoryService
{
    /// <summary>Obergrenze je Quelle und Abruf; die Anzeige bleibt schnell, auch bei jahrelanger Nutzung.</summary>
    public const int MaxPerSource = 2000;

    /// <summary>
    /// Compared by exact string equality with `InstallationRecord.SourceName` in
    /// `FromInstallation`; a record whose source matches either constant is shown as a restore, and
    /// any other name counts as an ordinary installation.
    /// </summary>
    public const string RevertSource = "Rückgängig";
    public const string RestoreSource = "Sicherung";

    private readonly IDeviceHistoryRepository _devices;
    private readonly IInstallationHistoryRepository _installations;
    private readonly IDriverBackupRepository _backups;
    private readonly IScanHistoryRepository _scans;
    private readonly IReportRepository _reports;
    private readonly ILogger<HistoryService> _logger;

    public HistoryService(IDeviceHistoryRepository devices, IInstallationHistoryRepository installations,
        IDriverBackupRepository backups, IScanHistoryRepository scans, IReportRepository reports,
        ILogger<HistoryService> logger)
    {
        _devices = devices;
        _installations = installations;
        _backups = backups;
        _scans = scans;
        _reports = reports;
        _logger = logger;
    }

    public async Task<IReadOnlyList<HistoryEntry>> GetAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        // With `since` null every date passes; otherwise the bound is inclusive, so with `since`
        // at 10:00 a record dated exactly 10:00 is kept.
        bool Within(DateTimeOffset date) => since is not { } from || date >= from;

        var entries = new List<HistoryEntry>();

        // Jede Quelle einzeln und tolerant: schlägt sie fehl, geht nur diese eine Quelle verloren, nicht die
        // ganze Zeitleiste.
        foreach (var e in await Read(() => _devices.GetAsync(since, MaxPerSource, cancellationToken), "Gerätehistorie").ConfigureAwait(false))
            entries.Add(FromDevice(e));

        // The cap is applied before the date filter, so only the records returned under
        // `MaxPerSource` can reach the timeline, whatever the window.
        foreach (var r in (await Read(() => _installations.GetRecentAsync(MaxPerSource, cancellationToken), "Installationsverlauf").ConfigureAwait(false))
            .Where(r => Within(r.Date)))
            entries.Add(FromInstallation(r));

        foreach (var b in (await Read(() => _backups.GetRecentAsync(MaxPerSource, cancellationToken), "Sicherungen").ConfigureAwait(false))
            .Where(b => Within(b.BackupDate)))
        {
            // Only the exact status "Verified" counts as verified; any other value, null included,
            // yields the failure title and sets the attention flag.
            var verified = b.VerificationStatus == "Verified";
            var version = string.IsNullOrWhiteSpace(b.DriverVersion) ? "" : "Version " + b.DriverVersion;
            // Blank parts are dropped before joining, e.g. no version, INF "oem12.inf", 3 files,
            // verified gives "oem12.inf · 3 Dateien · geprüft"; an unverified backup with a
            // whitespace-only message loses the last part entirely, because `??` replaces only
            // null.
            var detail = string.Join(" · ", new[] { version, b.PublishedInfName, $"{b.FileCount} Dateien",
                verified ? "geprüft" : b.Message ?? "Prüfung fehlgeschlagen" }.Where(s => !string.IsNullOrWhiteSpace(s)));
            entries.Add(new HistoryEntry(b.BackupDate, HistoryCategory.Backup,
                (verified ? "Gesichert: " : "Sicherung fehlgeschlagen: ") + b.DeviceName, detail,
                "Sicherungsverlauf · " + b.BackupPath, !verified, b.DeviceInstanceId));
        }

        foreach (var s in (await Read(() => _scans.GetRecentAsync(MaxPerSource, cancellationToken), "Scanverlauf").ConfigureAwait(false))
            .Where(s => Within(s.ScanDate)))
        {
            // Only `Failed` marks a scan for attention; every other outcome gets the plain title.
            var failed = s.Outcome == OperationOutcome.Failed;
            // Example: 40 devices, 2 updates, 1 error, online search, no message gives "40 Geräte
            // geprüft, 2 Updates, 1 mit Fehler, mit Online-Suche".
            var detail = $"{s.DevicesScanned} Geräte geprüft, {s.UpdatesFound} Updates, {s.ErrorsFound} mit Fehler" +
                (s.OnlineSearched ? ", mit Online-Suche" : ", nur lokal") +
                (string.IsNullOrWhiteSpace(s.Message) ? "" : ". " + s.Message);
            entries.Add(new HistoryEntry(s.ScanDate, HistoryCategory.Scan, failed ? "Treiberscan fehlgeschlagen" : "Treiberscan",
                detail, "Scanverlauf", failed, null));
        }

        // Reports are never flagged and carry their file path as the detail text.
        foreach (var r in await Read(() => _reports.GetAsync(since, MaxPerSource, cancellationToken), "Berichte").ConfigureAwait(false))
            entries.Add(new HistoryEntry(r.CreatedAt, HistoryCategory.Report, "Bericht gespeichert: " + r.ReportType,
                r.Path, "Berichte", false, null));

        // `OrderByDescending` is stable, so entries with equal dates keep source order: devices,
        // installations, backups, scans, reports.
        return entries.OrderByDescending(e => e.Date).ToList();
    }

    /// <summary>Liest eine Quelle und fängt den Fehler so ab, dass der Verlauf ohne sie weiterläuft.</summary>
    private async Task<IReadOnlyList<T>> Read<T>(Func<Task<IReadOnlyList<T>>> read, string name)
    {
        // The delegate is invoked and awaited inside the try, so both an exception thrown while
        // starting the call and a faulted task end up in the same handler.
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // `OperationCanceledException` is excluded by the filter and propagates, so cancelling
            // ends `GetAsync` instead of returning a partial timeline.
            _logger.LogWarning(ex, "Verlauf: {Source} konnte nicht gelesen werden", name);
            return Array.Empty<T>();
        }
    }

    private static HistoryEntry FromDevice(DeviceHistoryEntry e)
    {
        // Unlisted event types fall back to the device category with a generic title that omits
        // the device name; only `ProblemDetected` sets attention.
        var (category, title, attention) = e.Type switch
        {
            DeviceHistoryEventType.Added => (HistoryCategory.Device, "Neues Gerät: " + e.DeviceName, false),
            DeviceHistoryEventType.Removed => (HistoryCategory.Device, "Gerät entfernt: " + e.DeviceName, false),
            DeviceHistoryEventType.Reconnected => (HistoryCategory.Device, "Gerät wieder angeschlossen: " + e.DeviceName, false),
            DeviceHistoryEventType.DriverChanged => (HistoryCategory.DriverChange, "Treiber geändert: " + e.DeviceName, false),
            DeviceHistoryEventType.ProblemDetected => (HistoryCategory.Problem, "Gerätefehler: " + e.DeviceName, true),
            DeviceHistoryEventType.ProblemResolved => (HistoryCategory.Problem, "Fehler behoben: " + e.DeviceName, false),
            _ => (HistoryCategory.Device, "Geräteerfassung", false),
        };
        return new HistoryEntry(e.Date, category, title, e.Description, "Geräteerfassung von TreiberPilot",
            attention, e.DeviceInstanceId);
    }

    private static HistoryEntry FromInstallation(InstallationRecord r)
    {
        var isRestore = r.SourceName == RevertSource || r.SourceName == RestoreSource;
        var category = isRestore ? HistoryCategory.Restore : HistoryCategory.Installation;
        var verb = r.SourceName switch
        {
            RevertSource => "Rückgängig gemacht",
            RestoreSource => "Sicherung eingespielt",
            _ => "Installiert",
        };
        // Any outcome other than the three listed is shown as failed and flagged; a cancelled
        // installation is labelled but not flagged.
        var (suffix, attention) = r.Outcome switch
        {
            OperationOutcome.Succeeded => ("", false),
            OperationOutcome.PartiallySucceeded => (" (teilweise)", true),
            OperationOutcome.Cancelled => (" (abgebrochen)", false),
            _ => (" (fehlgeschlagen)", true),
        };
        // Formatted invariantly; the version falls back from installed to offered to "?", and a
        // missing old version reads "kein Treiber".
        var detail = System.FormattableString.Invariant(
            $"Version {r.InstalledVersion ?? r.OfferedVersion ?? "?"}, vorher {r.OldVersion ?? "kein Treiber"}");
        var message = string.IsNullOrWhiteSpace(r.Message) ? detail : detail + ". " + r.Message;
        // Example: source `RevertSource`, outcome `PartiallySucceeded`, device "X" gives the title
        // "Rückgängig gemacht (teilweise): X"; only non-restore entries name their source in the
        // label.
        return new HistoryEntry(r.Date, category, verb + suffix + ": " + r.DeviceName, message,
            category == HistoryCategory.Restore ? "Installationsverlauf" : "Installationsverlauf · Quelle " + r.SourceName,
            attention, r.DeviceInstanceId);
    }
}
