/*
 * Builds one diagnostic report for a chosen number of days from the Windows event logs, the device
 * status, the tool's own installation history and, when requested, minidumps read through the
 * installation service. AnalyzeAsync collects each source in turn. A source that fails, other than
 * by cancellation, leaves an empty list and adds a note to the limitations instead of aborting the
 * report. The merged data then goes through DiagnosticTimelineBuilder and BlueScreenAnalyzer, and
 * BuildFindings turns everything into sorted findings. The static helpers BuildFindings and
 * Deduplicate depend only on their arguments, not on the injected services.
 */
using System.Globalization;

using Microsoft.Extensions.Logging;

using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Fasst Ereignisprotokolle, Gerätestatus, Minidumps (über den Dienst) und den
/// Installationsverlauf zu einer Diagnose zusammen.
/// </summary>
public sealed class DiagnosticService : IDiagnosticService
{
    /// <summary>Obergrenze der Auswertung je Protokoll – ältere Ereignisse fehlen dann.</summary>
    public const int MaxEventsPerLog = 3000;

    /// <summary>Hinweis zu zeitlichen Zusammenhängen.</summary>
    public const string CorrelationDisclaimer =
        "Zeitlicher Zusammenhang – kein Beweis für die Ursache.";

    /// <summary>
    /// Injected data sources, read only inside AnalyzeAsync; each call reads them afresh and
    /// nothing is cached in the instance.
    /// </summary>
    private readonly IWindowsEventLogReader _events;
    private readonly IDeviceErrorAnalyzer _deviceErrors;
    private readonly IHardwareInventoryService _inventory;
    private readonly IInstallationHistoryRepository _history;
    private readonly ISystemInformationService _system;
    /// <summary>
    /// Null when no installation service is wired in; AnalyzeAsync then reports minidumps as
    /// unavailable instead of reading them.
    /// </summary>
    private readonly ISystemToolsService? _tools;
    /// <summary>
    /// Supplies the "now" that fixes both the report timestamp and the start of the analysed
    /// period.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<DiagnosticService> _logger;

    /// <summary>
    /// The tools service is the only optional dependency and defaults to null, so the service still
    /// works without minidump access.
    /// </summary>
    public DiagnosticService(
        IWindowsEventLogReader events,
        IDeviceErrorAnalyzer deviceErrors,
        IHardwareInventoryService inventory,
        IInstallationHistoryRepository history,
        ISystemInformationService system,
        TimeProvider time,
        ILogger<DiagnosticService> logger,
        ISystemToolsService? tools = null)
    {
        _events = events;
        _deviceErrors = deviceErrors;
        _inventory = inventory;
        _history = history;
        _system = system;
        _time = time;
        _logger = logger;
        _tools = tools;
    }

    /// <summary>
    /// Reads the sources in order (events, devices, history, minidumps, system info) and reports
    /// progress before the first four. Every source failure except cancellation becomes a
    /// limitation note. The event list is deduplicated before the timeline, blue-screen and
    /// findings steps see it.
    /// </summary>
    public async Task<DiagnosticReport> AnalyzeAsync(
        DiagnosticOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Keeps the period between 1 and 90 days; for example, 0 becomes 1 and 120 becomes 90.
        int days = Math.Clamp(options.Days, 1, 90);
        DateTimeOffset now = _time.GetUtcNow();
        DateTimeOffset since = now.AddDays(-days);

        // Fixed caveats shown with every report; the steps below only ever append to this list.
        List<string> limitations =
        [
            "Zeitlicher Zusammenhang – kein Beweis für die Ursache. Ein Treiber, der kurz vor einem Problem geändert wurde, ist nur ein möglicher Kandidat.",
            "Die Diagnose zeigt nur, was Windows protokolliert hat. Nicht jedes Problem hinterlässt einen Eintrag.",
            "Eine vollständige Analyse der Speicherabbilder (auslösender Treiber per Debugger) ist noch nicht verfügbar.",
        ];

        // --- 1. Ereignisprotokolle -------------------------------------------
        progress?.Report("Ereignisprotokolle werden gelesen …");
        // Reads events since the start of the period, capped per log; any notes from the reader
        // are passed straight into the limitations.
        EventLogReadResult read = await _events.ReadAsync(since, MaxEventsPerLog, cancellationToken).ConfigureAwait(false);
        limitations.AddRange(read.Notes);

        // Classify is applied to every raw event, OfType drops null results, and Deduplicate then
        // removes shutdown reports already covered by a critical Kernel-Power event.
        List<DiagnosticEvent> events = Deduplicate(read.Events.Select(EventClassifier.Classify).OfType<DiagnosticEvent>().ToList());

        // --- 2. Gerätestatus ---------------------------------------------------
        progress?.Report("Geräte werden geprüft …");
        IReadOnlyList<DeviceErrorFinding> deviceErrors;
        // An OperationCanceledException is not caught and cancels the whole analysis; any other
        // failure leaves the device list empty.
        try
        {
            DeviceInventory inventory = await _inventory.GetOrRefreshAsync(cancellationToken).ConfigureAwait(false);
            deviceErrors = _deviceErrors.Analyze(inventory.Devices);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Geräte konnten für die Diagnose nicht gelesen werden");
            deviceErrors = [];
            limitations.Add("Die Geräte konnten nicht gelesen werden: " + ex.Message);
        }

        // --- 3. Installationsverlauf (Zusammenhang mit Treiberänderungen) -----
        progress?.Report("Verlauf wird ausgewertet …");
        IReadOnlyList<InstallationRecord> history;
        try
        {
            // Passes 500 as the record limit to the repository.
            history = await _history.GetRecentAsync(500, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Installationsverlauf nicht lesbar");
            history = [];
            limitations.Add("Der Installationsverlauf von TreiberPilot konnte nicht gelesen werden.");
        }

        // --- 4. Minidumps über den Dienst --------------------------------------
        IReadOnlyList<MinidumpInfo> minidumps = [];
        // Minidumps are only requested when the options ask for them; otherwise a note explains
        // that the service is needed.
        if (options.IncludeMinidumps)
        {
            progress?.Report("Minidumps werden über den Dienst gelesen …");
            if (_tools is null)
            {
                limitations.Add("Minidumps: Noch nicht verfügbar – der Installationsdienst ist in dieser Umgebung nicht eingebunden.");
            }
            else
            {
                // This call is not wrapped in try/catch, so an exception from the tools service
                // leaves AnalyzeAsync without a report.
                MinidumpListResult dumps = await _tools.ReadMinidumpsAsync(cancellationToken).ConfigureAwait(false);
                // A dump counts for the period by its crash time, or by its file write time when
                // no crash time is known. The filter runs even when Available is false, on
                // whatever dumps were returned.
                minidumps = dumps.Dumps
                    .Where(d => (d.CrashTime ?? d.LastWriteTime) >= since)
                    .ToList();
                // An unavailable result keeps its dumps list but adds the service's message as a
                // limitation.
                if (!dumps.Available)
                {
                    limitations.Add("Minidumps: " + dumps.Message);
                }
            }
        }
        else
        {
            limitations.Add("Minidumps wurden nicht gelesen (dafür wird der Installationsdienst benötigt – Seite „Bluescreen-Analyse“).");
        }

        // Set by the event reader when more than MaxEventsPerLog events were present.
        if (read.Truncated)
        {
            limitations.Add("Es gab mehr Ereignisse, als ausgewertet wurden. Ältere Ereignisse fehlen deshalb möglicherweise.");
        }

        // --- 5. zusammenführen ------------------------------------------------
        IReadOnlyList<TimelineEntry> timeline = DiagnosticTimelineBuilder.Build(events, history, since);
        IReadOnlyList<BlueScreenEntry> blueScreens = BlueScreenAnalyzer.Analyze(events, minidumps, timeline);

        IReadOnlyList<DiagnosticFinding> findings = BuildFindings(events, deviceErrors, blueScreens, timeline, days);

        // Fallback label used when system information cannot be read.
        string windows = "Windows";
        try
        {
            SystemInformation system = await _system.GetSystemInformationAsync(cancellationToken).ConfigureAwait(false);
            // Joins the edition, display version and "Build …" text, skipping empty parts; with
            // the display version missing the result is "<edition> Build <build>". If every part
            // is empty the join yields "", which the report replaces with "Windows".
            windows = string.Join(" ",
                new[] { system.WindowsEdition, system.WindowsDisplayVersion, system.WindowsBuild is null ? null : "Build " + system.WindowsBuild }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged only at debug level and not added to the limitations, since the report still
            // works with the fallback label.
            _logger.LogDebug(ex, "Systeminformationen nicht lesbar");
        }

        // Events are handed over newest first; all other lists are passed on in the order the
        // helpers produced.
        return new DiagnosticReport(
            CreatedAt: now,
            PeriodDays: days,
            WindowsVersion: windows.Length == 0 ? "Windows" : windows,
            Findings: findings,
            Events: events.OrderByDescending(e => e.Time).ToList(),
            DeviceErrors: deviceErrors,
            BlueScreens: blueScreens,
            Minidumps: minidumps,
            Timeline: timeline,
            Limitations: limitations);
    }

    /// <summary>Entfernt unkritische Meldungen zum unerwarteten Herunterfahren, die zu einer kritischen Kernel-Power-Meldung gehören.</summary>
    internal static List<DiagnosticEvent> Deduplicate(List<DiagnosticEvent> events)
    {
        // Liegt eine unkritische Meldung (z. B. Ereignis 6008) höchstens 30 Minuten neben
        // einer kritischen Kernel-Power-Meldung, beschreibt sie denselben Vorfall und wird gestrichen.
        List<DiagnosticEvent> kernelPower = events.Where(e => e.Kind == DiagnosticEventKind.UnexpectedShutdown && e.Severity == DiagnosticSeverity.Critical).ToList();
        // Keeps every other event and every critical Kernel-Power event. A non-critical
        // unexpected-shutdown event is dropped if any critical one lies within 30 minutes before or after
        // it. Example: with a critical event at 10:00, a warning at 10:20 is removed and one at
        // 10:45 is kept.
        return events
            .Where(e => e.Kind != DiagnosticEventKind.UnexpectedShutdown || e.Severity == DiagnosticSeverity.Critical
                        || !kernelPower.Any(k => (k.Time - e.Time).Duration() <= TimeSpan.FromMinutes(30)))
            .ToList();
    }

    /// <summary>
    /// Adds findings in fixed sections: blue screens, unexplained restarts, device errors, event
    /// groups and time correlations, plus a fallback when nothing was found. The final sort decides
    /// the order shown, not the order of adding.
    /// </summary>
    internal static IReadOnlyList<DiagnosticFinding> BuildFindings(
        IReadOnlyList<DiagnosticEvent> events,
        IReadOnlyList<DeviceErrorFinding> deviceErrors,
        IReadOnlyList<BlueScreenEntry> blueScreens,
        IReadOnlyList<TimelineEntry> timeline,
        int days)
    {
        List<DiagnosticFinding> findings = [];
        // A single day reads as "am letzten Tag"; otherwise the number is formatted with the
        // invariant culture, giving for example "in den letzten 7 Tagen".
        string period = days == 1 ? "am letzten Tag" : string.Create(CultureInfo.InvariantCulture, $"in den letzten {days} Tagen");

        // 1) Bluescreens ------------------------------------------------------
        if (blueScreens.Count > 0)
        {
            // One entry per distinct bug-check code, taking text and name from the group's first
            // entry; three screens with two codes give something like "<code A> <name> (2×), <code
            // B> (1×)".
            IEnumerable<string> codes = blueScreens.GroupBy(b => b.BugCheck.Code)
                .Select(g => $"{g.First().BugCheck.CodeText}{(g.First().CodeName is { } n ? " " + n : "")} ({g.Count()}×)");
            // The "last blue screen" time and the sources come from blueScreens[0], so this relies
            // on the order in which BlueScreenAnalyzer.Analyze returns its entries.
            findings.Add(new DiagnosticFinding(
                Title: $"{Count(blueScreens.Count, "Bluescreen", "Bluescreens")} {period}",
                Detail: "Codes: " + string.Join(", ", codes) + ". Letzter Bluescreen: "
                        + blueScreens[0].Time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ".",
                Evidence: EvidenceLevel.Fact,
                Source: string.Join("; ", blueScreens[0].Sources),
                Severity: DiagnosticSeverity.Critical,
                Category: DiagnosticCategory.BlueScreen,
                Recommendation: "Details und Erklärungen findest du auf der Seite „Bluescreen-Analyse“."));

            // At most one assumption finding per bug-check code, taken from the first entry of
            // that code that carries an assumption.
            foreach (BlueScreenEntry entry in blueScreens.Where(b => b.Assumption is not null).GroupBy(b => b.BugCheck.Code).Select(g => g.First()))
            {
                findings.Add(new DiagnosticFinding(
                    Title: "Mögliche Ursache für " + entry.BugCheck.CodeText,
                    Detail: entry.Assumption!,
                    Evidence: EvidenceLevel.Assumption,
                    Source: "Bugcheck-Code laut " + string.Join("; ", entry.Sources) + " · typischer Bereich laut Microsoft-Dokumentation",
                    Severity: DiagnosticSeverity.Warning,
                    Category: DiagnosticCategory.BlueScreen));
            }
        }

        // 2) unerwartete Neustarts, nicht von einem Bluescreen abgedeckt -------
        List<DiagnosticEvent> surprise = events.Where(e =>
            e.Kind == DiagnosticEventKind.UnexpectedShutdown
            && !blueScreens.Any(b => (b.Time - e.Time).Duration() <= TimeSpan.FromMinutes(15))).ToList();
        // A restart counts here only if no blue screen lies within 15 minutes before or after it.
        // For example, a restart at 10:10 next to a blue screen at 10:00 is dropped, and one at
        // 10:30 is kept.
        if (surprise.Count > 0)
        {
            // The source shown is that of the first remaining restart event only.
            findings.Add(new DiagnosticFinding(
                Title: Count(surprise.Count, "unerwarteter Neustart", "unerwartete Neustarts") + " " + period,
                Detail: "Windows wurde neu gestartet, ohne vorher ordnungsgemäß herunterzufahren. Ohne Bluescreen-Code kommen auch Stromausfall, Netzschalter oder Hardware in Frage.",
                Evidence: EvidenceLevel.Fact,
                Source: surprise[0].Source,
                Severity: DiagnosticSeverity.Error,
                Category: DiagnosticCategory.Stability,
                Recommendation: "Treten die Neustarts unter Last auf (Spiele, Videos), können Temperatur oder Netzteil eine Rolle spielen."));
        }

        // 3) Gerätestatus ------------------------------------------------------
        foreach (DeviceErrorFinding error in deviceErrors)
        {
            // Device errors pass through one-to-one, keeping their own severity and the device
            // instance id for later navigation.
            findings.Add(new DiagnosticFinding(
                Title: error.DeviceName + (error.ErrorCode is { } c ? $": Code {c}" : ""),
                Detail: error.Explanation,
                Evidence: EvidenceLevel.Fact,
                Source: "Geräte-Manager (Gerätestatus von Windows)",
                Severity: error.Severity,
                Category: DiagnosticCategory.Device,
                Recommendation: error.Recommendation,
                DeviceInstanceId: error.DeviceInstanceId));
        }

        // 4) Ereignisgruppen ---------------------------------------------------
        AddGroup(findings, events, DiagnosticEventKind.DisplayTimeout, DiagnosticCategory.Display,
            DiagnosticSeverity.Warning, period,
            "Grafiktreiber reagierte nicht mehr",
            "Der Grafiktreiber musste von Windows wiederhergestellt werden.",
            "Installiere einen aktuellen Grafiktreiber vom Hersteller (Treiber-Scan). Tritt es erst seit einem Update auf, kannst du die vorherige Version einspielen.");
        // Each AddGroup call adds at most one finding for its event kind, and nothing when no
        // event of that kind exists.
        AddGroup(findings, events, DiagnosticEventKind.DiskError, DiagnosticCategory.Storage,
            DiagnosticSeverity.Error, period,
            "Datenträger- oder Dateisystemfehler",
            "Windows hat Fehler beim Zugriff auf einen Datenträger protokolliert.",
            "Sichere wichtige Daten. Prüfe Kabel und Anschluss und den Zustand des Laufwerks mit dem Werkzeug des Herstellers.");
        AddGroup(findings, events, DiagnosticEventKind.HardwareError, DiagnosticCategory.Hardware,
            DiagnosticSeverity.Error, period,
            "Hardwarefehler (WHEA)",
            "Die Hardware hat Fehler gemeldet.",
            "Prüfe Temperatur und Übertaktung und frage bei häufigen Meldungen den Hersteller des PCs.");
        AddGroup(findings, events, DiagnosticEventKind.DriverError, DiagnosticCategory.Driver,
            DiagnosticSeverity.Warning, period,
            "Treiber nicht geladen",
            "Windows konnte Treiber nicht laden. Einzelne Meldungen beim Start sind oft harmlos.",
            "Häufen sich Meldungen zum selben Treiber und funktioniert ein Gerät nicht richtig, installiere den Treiber neu (Treiber-Scan).");
        AddGroup(findings, events, DiagnosticEventKind.DeviceProblem, DiagnosticCategory.Device,
            DiagnosticSeverity.Warning, period,
            "Geräte mit Startproblemen",
            "Windows meldet Geräte, die nicht gestartet werden konnten.",
            null);
        // This group, like the device-problem group, has no recommendation, so the finding carries
        // null there.
        AddGroup(findings, events, DiagnosticEventKind.DriverFrameworkError, DiagnosticCategory.Driver,
            DiagnosticSeverity.Warning, period,
            "Probleme bei Benutzermodustreibern",
            "Das Treiber-Framework für Benutzermodustreiber hat Fehler gemeldet.",
            null);

        // 5) zeitlicher Zusammenhang mit Änderungen ---------------------------
        List<(DateTimeOffset Time, string Label)> crashPoints = blueScreens.Select(b => (b.Time, "Bluescreen " + b.BugCheck.CodeText))
            .Concat(surprise.Select(s => (s.Time, "unerwarteter Neustart")))
            .Concat(events.Where(e => e.Kind == DiagnosticEventKind.DisplayTimeout).Select(e => (e.Time, "Ausfall des Grafiktreibers")))
            .ToList();

        // Maps each timeline change to the crash points that follow it. Each crash point gets at
        // most three earlier changes within BlueScreenAnalyzer.CorrelationWindow, so one change
        // can collect several crash points.
        Dictionary<TimelineEntry, List<(DateTimeOffset Time, string Label)>> byChange = [];
        foreach ((DateTimeOffset time, string label) in crashPoints)
        {
            foreach (TimelineEntry entry in DiagnosticTimelineBuilder.ChangesBefore(timeline, time, BlueScreenAnalyzer.CorrelationWindow).Take(3))
            {
                if (!byChange.TryGetValue(entry, out List<(DateTimeOffset Time, string Label)>? list))
                {
                    byChange[entry] = list = [];
                }
                list.Add((time, label));
            }
        }

        // Reports at most ten changes, preferring those followed by the most crash points.
        foreach ((TimelineEntry entry, List<(DateTimeOffset Time, string Label)> afterwards) in byChange
                     .OrderByDescending(c => c.Value.Count).Take(10))
        {
            // The span runs from the change to its latest following crash point and is clamped at
            // zero. For example, a change at 08:00 with crashes at 09:30 and 20:00 gives 12 hours,
            // shown as "12 Stunden".
            DateTimeOffset lastBang = afterwards.OrderBy(p => p.Time).Last().Time;
            double hours = Math.Max(0, (lastBang - entry.Time).TotalHours);
            // Repeated labels collapse with a count, such as two blue screens with the same code
            // giving "Bluescreen <code> (2×)".
            string labels = string.Join(", ", afterwards.GroupBy(p => p.Label)
                .Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()}×)" : g.Key));

            findings.Add(new DiagnosticFinding(
                Title: "Zeitlicher Zusammenhang: " + BlueScreenAnalyzer.DriverLabel(entry),
                Detail: $"{entry.Title} am {entry.Time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}. "
                        + $"Danach (innerhalb von {Hours(hours)}): {labels}. {CorrelationDisclaimer}",
                Evidence: EvidenceLevel.Indication,
                Source: entry.Source + " · zeitlicher Abgleich",
                Severity: DiagnosticSeverity.Warning,
                Category: DiagnosticCategory.Correlation,
                Recommendation: "Wenn die Probleme seit dieser Änderung auftreten, kannst du auf der Seite „Wiederherstellung“ die vorherige Version einspielen.",
                DeviceInstanceId: entry.DeviceInstanceId));
        }

        // 6) nichts gefunden --------------------------------------------------
        if (findings.Count == 0)
        {
            // Only added when no earlier section produced anything, so the report never has an
            // empty findings list.
            findings.Add(new DiagnosticFinding(
                Title: "Keine Auffälligkeiten " + period,
                Detail: "In den ausgewerteten Protokollen und beim Gerätestatus wurden keine Probleme gefunden.",
                Evidence: EvidenceLevel.Fact,
                Source: "Ereignisprotokolle und Geräte-Manager",
                Severity: DiagnosticSeverity.Info,
                Category: DiagnosticCategory.Stability));
        }

        // Sorts by the numeric enum values: the highest severity comes first, and equal severities
        // are ordered by ascending evidence level.
        return findings.OrderByDescending(f => f.Severity).ThenBy(f => f.Evidence).ToList();
    }

    /// <summary>
    /// Summarises all events of one kind into a single finding with a count, up to five most
    /// frequent driver names and a severity of at least the given minimum.
    /// </summary>
    private static void AddGroup(
        List<DiagnosticFinding> findings,
        IReadOnlyList<DiagnosticEvent> events,
        DiagnosticEventKind kind,
        DiagnosticCategory category,
        DiagnosticSeverity minimum,
        string period,
        string title,
        string description,
        string? recommendation)
    {
        List<DiagnosticEvent> group = events.Where(e => e.Kind == kind).ToList();
        if (group.Count == 0)
        {
            return;
        }

        // Driver names are grouped without regard to case; a group shows the spelling of its first
        // occurrence, and a count only when it appears more than once.
        List<string> drivers = group.Select(e => e.DriverName).OfType<string>()
            .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Take(5)
            .Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()}×)" : g.Key)
            .ToList();
        // Compares the enums as integers, so with a minimum of Warning and one Critical event in
        // the group, the finding becomes Critical.
        DiagnosticSeverity severity = (DiagnosticSeverity)Math.Max((int)minimum, (int)group.Max(e => e.Severity));

        findings.Add(new DiagnosticFinding(
            Title: $"{title}: {group.Count}× {period}",
            Detail: description + (drivers.Count > 0 ? " Betroffen: " + string.Join(", ", drivers) + "." : ""),
            Evidence: EvidenceLevel.Fact,
            Source: group[0].Source,
            Severity: severity,
            Category: category,
            Recommendation: recommendation));
    }

    /// <summary>
    /// For example, 1 gives "1 Bluescreen" and 3 gives "3 Bluescreens"; 0 also takes the plural
    /// form.
    /// </summary>
    private static string Count(int n, string one, string many) =>
        n == 1 ? "1 " + one : n.ToString(CultureInfo.InvariantCulture) + " " + many;

    /// <summary>
    /// Rounds up: 0.4 gives "einer Stunde", 5.2 gives "6 Stunden", and 50 hours gives ceiling of
    /// 2.08, which is "3 Tagen".
    /// </summary>
    private static string Hours(double hours) =>
        hours < 1 ? "einer Stunde"
        : hours < 48 ? $"{Math.Ceiling(hours):0} Stunden"
        : $"{Math.Ceiling(hours / 24):0} Tagen";
}
