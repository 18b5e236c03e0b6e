/*
 * Turns one DiagnosticReport into four outputs: plain text, a standalone HTML page, indented JSON,
 * and an AI text that is built elsewhere. The text and HTML builders go through the same sections
 * in the same order: header, findings, blue screens, devices with errors, timeline and
 * limitations. The text output also lists warning-level events between the timeline and the
 * limitations. Both builders share the Time, Invariant and label helpers, so timestamps and German
 * labels look the same in every format. HTML output escapes report strings through E, while the
 * text output writes them as they are.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Erzeugt den Diagnosebericht als Text, HTML, JSON und KI-Paket. Alle Angaben
/// mit ihrer Belegstufe; keine Ursache wird erfunden.
/// </summary>
public sealed class DiagnosticReportGenerator : IDiagnosticReportGenerator
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Any value other than Fact or Indication, including an undefined one, falls back to the
    /// assumption label.
    /// </summary>
    public static string EvidenceText(EvidenceLevel level) => level switch
    {
        EvidenceLevel.Fact => "Fakt",
        EvidenceLevel.Indication => "Indiz",
        _ => "Vermutung"
    };

    /// <summary>
    /// Values not matched explicitly, including undefined ones, get the information label.
    /// </summary>
    public static string SeverityText(DiagnosticSeverity severity) => severity switch
    {
        DiagnosticSeverity.Critical => "Kritisch",
        DiagnosticSeverity.Error => "Fehler",
        DiagnosticSeverity.Warning => "Warnung",
        DiagnosticSeverity.Notice => "Hinweis",
        _ => "Information"
    };

    public string ToText(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var sb = new StringBuilder();
        sb.AppendLine("TreiberPilot – Diagnosebericht");
        sb.AppendLine(new string('=', 30));
        // Invariant formats the interpolated numbers, such as PeriodDays, without the current
        // culture's digit grouping or separators.
        sb.AppendLine(Invariant($"Erstellt: {Time(report.CreatedAt)}"));
        sb.AppendLine(Invariant($"Zeitraum: letzte {report.PeriodDays} Tage"));
        sb.AppendLine("System: " + report.WindowsVersion);
        sb.AppendLine();
        sb.AppendLine("Belegstufen: Fakt = von Windows belegt · Indiz = z. B. zeitlicher Zusammenhang, kein Beweis · Vermutung = begründet, aber unbelegt.");
        sb.AppendLine();

        // Each finding takes four lines at most. The recommendation line is left out when it is
        // null, while title, detail and source always print.
        Section(sb, "Befunde");
        foreach (var finding in report.Findings)
        {
            sb.AppendLine($"[{EvidenceText(finding.Evidence)} · {SeverityText(finding.Severity)}] {finding.Title}");
            sb.AppendLine("  " + finding.Detail);
            if (finding.Recommendation is not null) sb.AppendLine("  Empfehlung: " + finding.Recommendation);
            sb.AppendLine("  Quelle: " + finding.Source);
        }

        Section(sb, "Bluescreens");
        // An empty list gets an explicit sentence so the section is not blank. The foreach below
        // then does nothing.
        if (report.BlueScreens.Count == 0) sb.AppendLine("Keine Bluescreens im Zeitraum.");
        foreach (var bs in report.BlueScreens)
        {
            // The code name follows the code text after one space only when it is present.
            // Otherwise the code text stands alone.
            sb.AppendLine($"{Time(bs.Time)}  {bs.BugCheck.CodeText}{(bs.CodeName is null ? "" : " " + bs.CodeName)}");
            sb.AppendLine("  Parameter: " + bs.BugCheck.ParametersText);
            sb.AppendLine("  " + bs.Explanation);
            if (bs.Assumption is not null) sb.AppendLine("  Vermutung: " + bs.Assumption);
            // At most five driver changes per blue screen are listed, each labelled with the
            // correlation disclaimer so that nearness in time is not read as a cause.
            foreach (var change in bs.RecentDriverChanges.Take(5))
                sb.AppendLine($"  Treiberänderung davor ({DiagnosticService.CorrelationDisclaimer}): {Time(change.Time)} {change.Title}");
            sb.AppendLine("  Belege: " + string.Join("; ", bs.Sources));
        }

        Section(sb, "Geräte mit Fehlern");
        if (report.DeviceErrors.Count == 0) sb.AppendLine("Keine Geräte mit Fehlercode.");
        foreach (var device in report.DeviceErrors)
        {
            // The property pattern binds the error code only when it has a value. The code is
            // formatted invariantly, and the parenthesised part disappears when the code is null.
            sb.AppendLine($"{device.DeviceName}{(device.ErrorCode is { } code ? Invariant($" (Code {code})") : "")}: {device.Explanation}");
            sb.AppendLine("  Empfehlung: " + device.Recommendation);
        }

        Section(sb, $"Zeitleiste ({DiagnosticService.CorrelationDisclaimer})");
        // Limited to the first 200 entries in the report's own order. This section has no
        // empty-list message.
        foreach (var entry in report.Timeline.Take(200))
            sb.AppendLine($"{Time(entry.Time)}  {entry.Title} – {entry.Detail}");

        Section(sb, "Ereignisse");
        // Only events whose severity is Warning or later in the enum's declared order are kept, up
        // to 300. The driver name is appended only when present.
        foreach (var e in report.Events.Where(e => e.Severity >= DiagnosticSeverity.Warning).Take(300))
            sb.AppendLine($"{Time(e.Time)}  [{SeverityText(e.Severity)}] {e.Title} – {e.Source}{(e.DriverName is null ? "" : " – " + e.DriverName)}");

        Section(sb, "Unsicherheiten und Einschränkungen");
        foreach (var limitation in report.Limitations) sb.AppendLine("- " + limitation);
        return sb.ToString();
    }

    public string ToHtml(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\">");
        // The Content Security Policy lets the page load no resources and run no scripts. Only the
        // inline style block below is allowed, so the file renders on its own.
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">");
        sb.Append("<title>TreiberPilot – Diagnosebericht</title><style>");
        sb.Append("body{font-family:'Segoe UI',sans-serif;margin:24px;color:#1b1b1f;max-width:1100px}h1{font-size:24px}h2{font-size:18px;margin-top:28px;border-bottom:1px solid #ddd;padding-bottom:4px}");
        sb.Append("table{border-collapse:collapse;width:100%;font-size:13px}td,th{border:1px solid #ddd;padding:6px;text-align:left;vertical-align:top}th{background:#f3f3f6}");
        // The CSS class names match the enum member names. The evidence and severity values can
        // therefore go straight into class attributes in the rows below and pick up these colours.
        // Notice and Information have no rule and stay unstyled.
        sb.Append(".tag{display:inline-block;padding:1px 8px;border-radius:10px;font-size:12px;margin-right:4px}.Fact{background:#dff3e4}.Indication{background:#fff1cc}.Assumption{background:#ece4fb}");
        sb.Append(".Critical{color:#a4262c;font-weight:600}.Error{color:#c50f1f}.Warning{color:#8a5300}.muted{color:#666}</style></head><body>");
        sb.Append("<h1>TreiberPilot – Diagnosebericht</h1>");
        sb.Append(Invariant($"<p>Erstellt: {E(Time(report.CreatedAt))} · Zeitraum: letzte {report.PeriodDays} Tage · System: {E(report.WindowsVersion)}</p>"));
        sb.Append("""<p class="muted"><span class="tag Fact">Fakt</span> von Windows belegt <span class="tag Indication">Indiz</span> z. B. zeitlicher Zusammenhang, kein Beweis <span class="tag Assumption">Vermutung</span> begründet, aber unbelegt</p>""");

        sb.Append("<h2>Befunde</h2><table><tr><th>Belegstufe</th><th>Befund</th><th>Empfehlung</th><th>Quelle</th></tr>");
        foreach (var finding in report.Findings)
        {
            // The enum values are written unescaped as class names, while all report text goes
            // through E.
            sb.Append($"<tr><td><span class=\"tag {finding.Evidence}\">{EvidenceText(finding.Evidence)}</span><br><span class=\"{finding.Severity}\">{SeverityText(finding.Severity)}</span></td>");
            sb.Append($"<td><b>{E(finding.Title)}</b><br>{E(finding.Detail)}</td><td>{E(finding.Recommendation ?? "")}</td><td class=\"muted\">{E(finding.Source)}</td></tr>");
        }

        sb.Append("</table><h2>Bluescreens</h2>");
        if (report.BlueScreens.Count == 0) sb.Append("<p>Keine Bluescreens im Zeitraum.</p>");
        else
        {
            sb.Append("<table><tr><th>Zeitpunkt</th><th>Code</th><th>Erklärung</th><th>Treiberänderungen davor (kein Beweis)</th><th>Belege</th></tr>");
            foreach (var bs in report.BlueScreens)
            {
                sb.Append($"<tr><td>{E(Time(bs.Time))}</td><td><b>{E(bs.BugCheck.CodeText)}</b><br>{E(bs.CodeName ?? "")}<br><span class=\"muted\">{E(bs.BugCheck.ParametersText)}</span></td>");
                sb.Append($"<td>{E(bs.Explanation)}{(bs.Assumption is null ? "" : "<br><span class=\"tag Assumption\">Vermutung</span>" + E(bs.Assumption))}</td>");
                // Each driver change is escaped as one "time title" string before the pieces are
                // joined with <br>. This keeps the separators as real line breaks and escapes only
                // the data. As in the text output, at most five changes are shown.
                sb.Append($"<td>{string.Join("<br>", bs.RecentDriverChanges.Take(5).Select(c => E(Time(c.Time) + " " + c.Title)))}</td><td class=\"muted\">{E(string.Join("; ", bs.Sources))}</td></tr>");
            }
            sb.Append("</table>");
        }

        sb.Append("<h2>Geräte mit Fehlern</h2>");
        if (report.DeviceErrors.Count == 0) sb.Append("<p>Keine Geräte mit Fehlercode.</p>");
        else
        {
            sb.Append("<table><tr><th>Gerät</th><th>Code</th><th>Erklärung</th><th>Empfehlung</th></tr>");
            foreach (var device in report.DeviceErrors)
                sb.Append($"<tr><td>{E(device.DeviceName)}</td><td>{device.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? ""}</td><td>{E(device.Explanation)}</td><td>{E(device.Recommendation)}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append($"<h2>Zeitleiste</h2><p class=\"muted\">{E(DiagnosticService.CorrelationDisclaimer)}</p><table><tr><th>Zeitpunkt</th><th>Eintrag</th><th>Quelle</th></tr>");
        // Uses the same 200-entry limit as the text timeline.
        foreach (var entry in report.Timeline.Take(200))
            sb.Append($"<tr><td>{E(Time(entry.Time))}</td><td><b>{E(entry.Title)}</b><br>{E(entry.Detail)}</td><td class=\"muted\">{E(entry.Source)}</td></tr>");

        sb.Append("</table><h2>Unsicherheiten und Einschränkungen</h2><ul>");
        foreach (var limitation in report.Limitations) sb.Append($"<li>{E(limitation)}</li>");
        sb.Append("</ul></body></html>\n");
        return sb.ToString();
    }

    public string ToJson(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The report is wrapped in an anonymous object with a format name and version 1, so
        // readers can identify the file before they read its report property.
        return JsonSerializer.Serialize(new { format = "TreiberPilot.DiagnosticReport", formatVersion = 1, report }, JsonOptions);
    }

    public string ToAiText(DiagnosticReport report) => AiDiagnosticText.Build(report);

    /// <summary>
    /// Starts with a blank line, then writes the title underlined with exactly as many dashes as it
    /// has characters. For example, "Befunde" has seven letters and gets seven dashes.
    /// </summary>
    private static void Section(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine(title);
        sb.AppendLine(new string('-', title.Length));
    }

    /// <summary>
    /// Converts to the machine's local time zone and prints day.month.four-digit year with a
    /// 24-hour hour and minute. Seconds and the offset are dropped.
    /// </summary>
    private static string Time(DateTimeOffset time) => time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null input gives an empty string instead of null, so interpolation and concatenation always
    /// get a string.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text) ?? "";

    /// <summary>
    /// Passing an interpolated string here makes the compiler build a FormattableString, whose
    /// arguments are then formatted with the invariant culture.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
