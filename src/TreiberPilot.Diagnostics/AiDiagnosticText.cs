/*
 * Builds a plain-text, Markdown-style summary of a DiagnosticReport that can be pasted into an AI
 * assistant or a forum post. It starts with an instruction preamble and then covers system data,
 * findings, blue screens, devices with error codes, the newest important events, the timeline and
 * the limitations. Build writes every section into one StringBuilder and passes the finished text
 * through Redact once. Timestamps and numbers are formatted with the invariant culture.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Baut den Diagnosetext zum Kopieren – für KI-Assistenten gedacht, aber auch
/// für Forenbeiträge geeignet.
/// </summary>
public static class AiDiagnosticText
{
    /// <summary>
    /// The domain name also becomes this placeholder, so a machine and its domain look the same in
    /// the output.
    /// </summary>
    public const string ComputerPlaceholder = "[Computer]";
    public const string UserPlaceholder = "[Benutzer]";

    /// <summary>
    /// Cap on listed important events. When more qualify, the heading names the selection.
    /// </summary>
    public const int MaxEvents = 40;
    /// <summary>
    /// Cap on timeline lines. They are taken after sorting newest first.
    /// </summary>
    public const int MaxTimeline = 30;

    /// <summary>
    /// Baut den vollständigen Text. Die Anonymisierung gegen den zurzeit
    /// angemeldeten Nutzer ist eingebaut; das Ergebnis wird niemals automatisch
    /// irgendwohin geschickt.
    /// </summary>
    public static string Build(DiagnosticReport report)
        => Build(report, Environment.MachineName, Environment.UserName, Environment.UserDomainName);

    /// <summary>Wie <see cref="Build(DiagnosticReport)"/>, nur mit einstellbarem Nutzer.</summary>
    public static string Build(DiagnosticReport report, string computerName, string userName, string? domainName = null)
    {
        // Only the report must be non-null; null or blank names are skipped later in Redact.
        ArgumentNullException.ThrowIfNull(report);

        StringBuilder text = new();

        // The preamble explains the evidence levels used in the findings' bracket labels.
        text.AppendLine("Ich nutze das Windows-Programm TreiberPilot und möchte die folgende Diagnose meines PCs verstehen.");
        text.AppendLine("Bitte erkläre mir in einfachen Worten, was die Befunde bedeuten, welche Ursachen am wahrscheinlichsten sind und was ich der Reihe nach tun kann – zuerst die einfachen, ungefährlichen Schritte.");
        text.AppendLine("Beachte die Belegstufen: „Fakt“ ist von Windows belegt, „Indiz“ ist z. B. nur ein zeitlicher Zusammenhang (kein Beweis), „Vermutung“ ist begründet, aber unbelegt.");
        text.AppendLine("Empfiehl Treiber bitte nur vom Gerätehersteller oder über Windows Update, keine Treiber-Downloadseiten Dritter. Sag mir, wenn die Angaben für eine sichere Aussage nicht reichen.");
        text.AppendLine();

        text.AppendLine("## System");
        text.AppendLine($"- Windows: {report.WindowsVersion}");
        text.AppendLine(Inv($"- Ausgewerteter Zeitraum: letzte {report.PeriodDays} Tage (erstellt am {Time(report.CreatedAt)})"));
        text.AppendLine();

        text.AppendLine("## Befunde");
        // Findings, blue screens, devices and events always get a heading, plus a "none" line when
        // they are empty, so absence can be told apart from omission.
        if (report.Findings.Count == 0)
        {
            text.AppendLine("- Keine Befunde.");
        }
        // Highest severity comes first. OrderByDescending is stable, so findings of equal severity
        // keep their report order.
        foreach (DiagnosticFinding finding in report.Findings.OrderByDescending(f => f.Severity))
        {
            text.AppendLine(
                $"- [{DiagnosticReportGenerator.EvidenceText(finding.Evidence)} · " +
                $"{DiagnosticReportGenerator.SeverityText(finding.Severity)}] {finding.Title}: {finding.Detail}" +
                (finding.Recommendation is null ? "" : " Empfehlung von TreiberPilot: " + finding.Recommendation));
        }
        text.AppendLine();

        text.AppendLine("## Bluescreens");
        if (report.BlueScreens.Count == 0)
        {
            text.AppendLine("- Keine Bluescreens im Zeitraum.");
        }
        foreach (BlueScreenEntry crash in report.BlueScreens)
        {
            // The code name and the parameters' text are appended inline; optional parts add
            // nothing when null.
            text.AppendLine($"- {Time(crash.Time)}: {crash.BugCheck.CodeText}{(crash.CodeName is null ? "" : " " + crash.CodeName)}" +
                            $", Parameter {crash.BugCheck.ParametersText}. {crash.Explanation}");
            if (crash.Assumption is not null)
            {
                text.AppendLine("  Vermutung: " + crash.Assumption);
            }
            // At most five changes are listed per crash, in the order RecentDriverChanges holds
            // them.
            foreach (TimelineEntry change in crash.RecentDriverChanges.Take(5))
            {
                text.AppendLine($"  Treiberänderung davor (nur zeitlicher Zusammenhang): {Time(change.Time)} {change.Title}");
            }
        }
        text.AppendLine();

        text.AppendLine("## Geräte mit Fehlercode");
        if (report.DeviceErrors.Count == 0)
        {
            text.AppendLine("- Keine Geräte mit Fehlercode.");
        }
        foreach (DeviceErrorFinding device in report.DeviceErrors)
        {
            // The device class and the error code are each added only when present; the code is
            // formatted through Inv.
            text.AppendLine($"- {device.DeviceName}{(device.DeviceClass is null ? "" : " (" + device.DeviceClass + ")")}" +
                            $"{(device.ErrorCode is { } code ? Inv($", Code {code}") : "")}: {device.Explanation}");
        }

        // Die Ereignisse sind der umfangreichste Teil; bei sehr vielen werden die
        // neuesten gezeigt und die Gesamtzahl genannt, damit die KI sieht, dass
        // ausgewählt wurde.
        List<DiagnosticEvent> importantEvents = report.Events
            .Where(e => e.Severity >= DiagnosticSeverity.Warning && !e.Routine)
            .OrderByDescending(e => e.Time)
            .ToList();

        text.AppendLine();
        // The count in the heading is taken after dropping routine events and anything below
        // Warning. For example, 57 qualifying events give "die neuesten 40 von 57" followed by 40
        // lines.
        text.AppendLine(importantEvents.Count > MaxEvents
            ? Inv($"## Wichtige Ereignisse (die neuesten {MaxEvents} von {importantEvents.Count})")
            : "## Wichtige Ereignisse");
        if (importantEvents.Count == 0)
        {
            text.AppendLine("- Keine Warnungen oder Fehler im Zeitraum.");
        }
        foreach (DiagnosticEvent ev in importantEvents.Take(MaxEvents))
        {
            text.AppendLine(
                $"- {Time(ev.Time)} [{DiagnosticReportGenerator.SeverityText(ev.Severity)}] {ev.Title} – {ev.Detail}" +
                (ev.DriverName is null ? "" : " (Treiber " + ev.DriverName + (ev.DriverVersion is null ? "" : " " + ev.DriverVersion) + ")"));
        }

        // Unlike the sections above, the timeline and limitations are left out entirely when they
        // are empty.
        if (report.Timeline.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Zeitleiste (zeitliche Nähe ist kein Beweis für einen Zusammenhang)");
            foreach (TimelineEntry entry in report.Timeline.OrderByDescending(t => t.Time).Take(MaxTimeline))
            {
                text.AppendLine($"- {Time(entry.Time)} {entry.Title} – {entry.Detail}");
            }
        }

        if (report.Limitations.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Grenzen dieser Diagnose");
            foreach (string limitation in report.Limitations)
            {
                text.AppendLine("- " + limitation);
            }
        }

        // Redaction covers the whole text, including the event details and the timeline entries.
        return Redact(text.ToString(), computerName, userName, domainName);
    }

    /// <summary>
    /// Ersetzt den Rechnernamen, den Domänennamen und den Benutzernamen durch
    /// neutrale Platzhalter.
    ///
    /// Namen dieser Art finden sich überall im Ereignisprotokoll (Pfade,
    /// SIDs, Softwareverteilung). Das also ist kein Randfall, sondern der Normalfall.
    /// </summary>
    public static string Redact(string text, string computerName, string userName, string? domainName = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The order matters when names coincide: if the user name equals the computer name, the
        // computer placeholder wins because it is replaced first.
        foreach ((string? value, string placeholder) in new[]
        {
            (computerName, ComputerPlaceholder),
            (domainName, ComputerPlaceholder),
            (userName, UserPlaceholder),
        })
        {
            // Names shorter than two characters are never replaced.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 2)
            {
                continue;
            }

            // Eine Wortgrenze verhindert, dass der Name innerhalb eines längeren
            // Begriffs ersetzt wird (der Rechner „PC“ im Wortteil „Pcm.dll“).
            text = Regex.Replace(
                text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(value) + @"(?![\p{L}\p{N}_])",
                placeholder, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return text;
    }

    /// <summary>
    /// Converts to the local time zone and gives a 24-hour day.month.year hours:minutes string that
    /// does not depend on the user's culture.
    /// </summary>
    private static string Time(DateTimeOffset time) => time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats interpolated values with the invariant culture, so numbers carry no culture-specific
    /// separators.
    /// </summary>
    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
