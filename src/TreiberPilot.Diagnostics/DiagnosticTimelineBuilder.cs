/*
 * Builds a newest-first timeline from installation history records and diagnostic events at or
 * after a cutoff, turning each into a TimelineEntry with a German label. History records are
 * classified by source name. Windows driver reports are filtered and deduplicated per device.
 * Errors and bluescreens are added as their own kinds. ChangesBefore then works on the finished
 * timeline, listing the driver changes that preceded a given moment within a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Wahrnehmungsebene "Timeline": ordnet die Diagnoseereignisse und den Verlauf zeitlich.
/// Die hauptsächliche Aufgabe ist die Korrelation — was änderte sich kurz vor einem Ereignis?
/// </summary>
public static class DiagnosticTimelineBuilder
{
    /// <summary>
    /// The cap is applied after sorting newest first, so the oldest entries are the ones dropped.
    /// </summary>
    public const int MaxEntries = 500;
    /// <summary>
    /// History records whose SourceName equals one of these two strings become Revert or Restore
    /// entries; any other source counts as an installation.
    /// </summary>
    public const string RevertSource = "Rückgängig";
    public const string RestoreSource = "Sicherung";

    public static IReadOnlyList<TimelineEntry> Build(IReadOnlyList<DiagnosticEvent> events,
        IReadOnlyList<InstallationRecord> history, DateTimeOffset since)
    {
        // Only the two lists are checked; since is a value and needs no check.
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(history);

        var entries = new List<TimelineEntry>();

        // A record dated exactly at since is included.
        foreach (var r in history.Where(r => r.Date >= since))
        {
            var kind = r.SourceName == RevertSource ? TimelineKind.Revert
                     : r.SourceName == RestoreSource ? TimelineKind.Restore
                     : TimelineKind.Installation;
            var verb = kind == TimelineKind.Revert ? "Rückgängig gemacht"
                     : kind == TimelineKind.Restore ? "Sicherung eingespielt" : "Installiert";
            // Every outcome other than the three named ones, including unexpected values, is
            // labelled as failed.
            var outcome = r.Outcome switch { OperationOutcome.Succeeded => "",
                OperationOutcome.PartiallySucceeded => " (teilweise)", OperationOutcome.Cancelled => " (abgebrochen)", _ => " (fehlgeschlagen)" };
            // Example: InstalledVersion null, OfferedVersion "2.1", OldVersion null gives "Version
            // 2.1, vorher kein Treiber".
            var detail = $"Version {r.InstalledVersion ?? r.OfferedVersion ?? "?"}, vorher {r.OldVersion ?? "kein Treiber"}";
            entries.Add(new TimelineEntry(r.Date, kind, $"{verb}{outcome}: {r.DeviceName}", detail,
                "TreiberPilot-Verlauf · Quelle " + r.SourceName, r.DeviceInstanceId));
        }

        // Windows meldet eine Treiberzuordnung oft mehrfach; Meldungen zum selben Gerät innerhalb
        // von fünf Minuten ergeben nur einen Eintrag.
        var keptReports = new List<DiagnosticEvent>();
        // Ascending order matters for deduplication: the earliest report of a burst is kept. Later
        // reports are compared only with kept reports. For example, reports at minutes 0, 4 and 8
        // keep 0, drop 4 and keep 8. Event kinds not listed in the switch are skipped.
        foreach (var e in events.Where(e => e.Time >= since).OrderBy(e => e.Time))
            switch (e.Kind)
            {
                case DiagnosticEventKind.DriverInstalled:
                    // Routinemeldungen ohne Befund erscheinen nicht.
                    if (e.Severity == DiagnosticSeverity.Info && e.Routine)
                        break;
                    // Warnungen und Fehler zählen als Störung, nicht als Treiberwechsel.
                    if (e.Severity != DiagnosticSeverity.Info)
                    {
                        entries.Add(new TimelineEntry(e.Time, TimelineKind.Error, e.Title, e.Detail, e.Source, e.DeviceInstanceId));
                        break;
                    }
                    // SameDevice needs a non-null device id, so reports without one are never
                    // treated as duplicates.
                    var duplicate = keptReports.Any(d => SameDevice(d, e) && (e.Time - d.Time).Duration() <= TimeSpan.FromMinutes(5));
                    if (duplicate) break;
                    keptReports.Add(e);
                    entries.Add(new TimelineEntry(e.Time, TimelineKind.DriverChange,
                        e.DriverName != null ? "Treiber laut Windows zugeordnet: " + e.DriverName : "Treiber laut Windows installiert",
                        e.Detail, e.Source, e.DeviceInstanceId));
                    break;

                case DiagnosticEventKind.BugCheck:
                    // Without BugCheck data the title is just "Bluescreen " with a trailing space.
                    entries.Add(new TimelineEntry(e.Time, TimelineKind.BlueScreen, "Bluescreen " + e.BugCheck?.CodeText,
                        e.Detail, e.Source, null));
                    break;

                case DiagnosticEventKind.DeviceProblem:
                    // Device problems are recorded without a device instance id, unlike the other
                    // error kinds.
                    entries.Add(new TimelineEntry(e.Time, TimelineKind.Error, e.Title, e.Detail, e.Source, null));
                    break;

                case DiagnosticEventKind.ServiceError:
                case DiagnosticEventKind.DiskError:
                case DiagnosticEventKind.DisplayTimeout:
                    entries.Add(new TimelineEntry(e.Time, TimelineKind.Error, e.Title, e.Detail, e.Source, e.DeviceInstanceId));
                    break;
            }

        // Entries are sorted by time only. History entries and events at the same moment keep no
        // defined mutual order beyond what the stable sort preserves.
        return [.. entries.OrderByDescending(e => e.Time).Take(MaxEntries)];
    }

    /// <summary>
    /// The comparison ignores case. A null id on the first argument never matches, even if both ids
    /// are null.
    /// </summary>
    private static bool SameDevice(DiagnosticEvent a, DiagnosticEvent b) =>
        a.DeviceInstanceId != null && string.Equals(a.DeviceInstanceId, b.DeviceInstanceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Die Änderungen am Treiber: eigene Installationen, Rückgängig-Vorgänge, Sicherungsrückspielungen
    /// und von Windows gemeldete Treiberwechsel.
    /// </summary>
    public static bool IsDriverChange(TimelineEntry entry) => entry.Kind <= TimelineKind.DriverChange;

    /// <summary>
    /// Verknüpft ein zeitliches Ereignis mit den Treiberänderungen, die ihm vorangingen.
    /// Das Ergebnis ist eine Reihenfolge, keine Ursache.
    /// </summary>
    public static IReadOnlyList<TimelineEntry> ChangesBefore(IReadOnlyList<TimelineEntry> timeline,
        DateTimeOffset time, TimeSpan window) =>
        [.. timeline.Where(t => IsDriverChange(t) && t.Time <= time && t.Time >= time - window).OrderByDescending(t => t.Time)];
}
