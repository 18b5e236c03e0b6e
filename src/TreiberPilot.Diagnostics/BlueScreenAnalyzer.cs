using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Fasst gefundene Einträge zu Bluescreens zusammen.
///
/// Ein Bluescreen kann mehrfach belegt sein: durch Einträge im
/// Ereignisprotokoll und durch einen Minidump. Das sind mehrere Zeugen
/// für dieselbe Absturzstelle; sie werden hier entdoppelt und jede Quelle wird
/// genannt, damit klar wird, worauf sich eine Aussage stützt.
/// </summary>
public static class BlueScreenAnalyzer
{
    /// <summary>Wie weit ein Eintrag und ein Dump zum selben Ereignis höchstens auseinanderliegen dürfen.</summary>
    private static readonly TimeSpan MatchWindow = TimeSpan.FromMinutes(15);

    /// <summary>Wie weit zurück nach einer verursachenden Änderung gesucht wird.</summary>
    public static readonly TimeSpan CorrelationWindow = TimeSpan.FromHours(72);

    /// <summary>
    /// Working record while merging. BugCheck and DumpFile are overwritten when a minidump is
    /// attached.
    /// </summary>
    private sealed class Crash
    {
        public Crash(DateTimeOffset time, BugCheckData bugCheck, List<string> sources, string? dumpFile)
        {
            Time = time;
            BugCheck = bugCheck;
            Sources = sources;
            DumpFile = dumpFile;
        }

        public DateTimeOffset Time { get; }

        public BugCheckData BugCheck { get; set; }

        public List<string> Sources { get; }

        public string? DumpFile { get; set; }
    }

    /// <summary>
    /// Entries without bug check data are ignored. The result is newest first, one entry per
    /// distinct crash.
    /// </summary>
    public static IReadOnlyList<BlueScreenEntry> Analyze(
        IReadOnlyList<DiagnosticEvent> events,
        IReadOnlyList<MinidumpInfo> minidumps,
        IReadOnlyList<TimelineEntry> timeline)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(minidumps);
        ArgumentNullException.ThrowIfNull(timeline);

        List<Crash> crashes = [];

        // Zuerst die Protokolleinträge: sie nennen die Uhrzeit und den Stoppcode.
        foreach (DiagnosticEvent entry in events
            .Where(e => e.Kind == DiagnosticEventKind.BugCheck && e.BugCheck is not null)
            .OrderBy(e => e.Time))
        {
            crashes.Add(new Crash(entry.Time, entry.BugCheck!, ["Ereignisprotokoll: " + entry.Source], entry.DriverName));
        }

        // Dann die Neustart-Meldungen mit Stoppcode (Kernel-Power 41) anhängen. Ohne passenden
        // Bluescreen-Eintrag entsteht ein eigener Zeugeneintrag.
        foreach (DiagnosticEvent entry in events
            .Where(e => e.Kind == DiagnosticEventKind.UnexpectedShutdown && e.BugCheck is not null))
        {
            // Same stop code and at most 15 minutes apart in either direction. A crash at 10:00
            // absorbs an entry at 10:12, but not one at 10:16.
            Crash? existing = crashes.Find(c => c.BugCheck.Code == entry.BugCheck!.Code
                                                && (c.Time - entry.Time).Duration() <= MatchWindow);
            if (existing is not null)
            {
                existing.Sources.Add("Ereignisprotokoll: " + entry.Source);
            }
            else
            {
                // With no dump file name set, a later minidump can join this entry only by code
                // and time.
                crashes.Add(new Crash(entry.Time, entry.BugCheck!, ["Ereignisprotokoll: " + entry.Source], null));
            }
        }

        foreach (MinidumpInfo dump in minidumps.Where(d => d.BugCheck is not null))
        {
            // Without a recorded crash time, the file's write time stands in.
            DateTimeOffset time = dump.CrashTime ?? dump.LastWriteTime;

            // Erst nach demselben Dump suchen, sonst nach einem Ereignis mit
            // demselben Stoppcode in der Nähe.
            Crash? existing = crashes.Find(c => string.Equals(c.DumpFile, dump.FileName, StringComparison.OrdinalIgnoreCase))
                              ?? crashes.Find(c => c.BugCheck.Code == dump.BugCheck!.Code
                                                   && (c.Time - time).Duration() <= MatchWindow);

            if (existing is not null)
            {
                existing.Sources.Add("Minidump: " + dump.FileName);
                existing.DumpFile = dump.FileName;
                // A filename match does not check the code, so the dump's bug check replaces the
                // event's even if the codes differ.
                existing.BugCheck = dump.BugCheck!; // vollständige Parameter aus dem Dump
            }
            else
            {
                crashes.Add(new Crash(time, dump.BugCheck!, ["Minidump: " + dump.FileName], dump.FileName));
            }
        }

        return crashes
            .OrderByDescending(c => c.Time)
            .Select(c =>
            {
                BugCheckDescription? description = BugCheckCatalog.Find(c.BugCheck.Code);
                IReadOnlyList<TimelineEntry> changes = DiagnosticTimelineBuilder.ChangesBefore(timeline, c.Time, CorrelationWindow);
                // The first entry returned by ChangesBefore feeds the assumption text.
                string? lastDriver = changes.Count > 0 ? DriverLabel(changes[0]) : null;
                return new BlueScreenEntry(
                    c.Time, c.BugCheck, description?.Name, BugCheckCatalog.Explain(c.BugCheck.Code),
                    c.Sources, c.DumpFile, changes,
                    BugCheckCatalog.Assume(c.BugCheck.Code, lastDriver));
            })
            .ToList();
    }

    /// <summary>
    /// Strips the "assigned by Windows" prefix. Any other title is returned unchanged.
    /// </summary>
    public static string DriverLabel(TimelineEntry change)
    {
        if (change.Title.StartsWith("Treiber laut Windows zugeordnet: ", StringComparison.Ordinal))
        {
            return change.Title.Substring("Treiber laut Windows zugeordnet: ".Length);
        }
        return change.Title;
    }
}
