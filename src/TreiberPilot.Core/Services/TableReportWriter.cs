/*
 * Renders a ReportTable as one of four text formats chosen through Write: semicolon-separated CSV,
 * indented JSON, a plain-text listing of "column : value" blocks per row, or a standalone HTML
 * page. Text, JSON and HTML line cells up with Columns by index, treating a missing cell as empty
 * and ignoring cells past the last column. CSV writes each row's cells exactly as given. Format
 * supplies the timestamp shown in the text and HTML outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace TreiberPilot.Core.Services
{
    /// <summary>
    /// A generic tabular report — a table or a log rendered as rows, not as prose.
    /// </summary>
    public sealed record ReportTable(
        string Title,
        string Subtitle,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        IReadOnlyList<string> Notes,
        DateTimeOffset CreatedAt);

    /// <summary>Plain-text, CSV, HTML and JSON rendering for <see cref="ReportTable"/>.</summary>
    public static class TableReportWriter
    {
        public static IReadOnlyList<string> TextFormats { get; } = ["csv", "json", "txt", "html"];

        /// <summary>
        /// Matching is case-sensitive and uses the same four keys as TextFormats, so "CSV" throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string Write(ReportTable table, string format) => format switch
        {
            "csv" => ToCsv(table),
            "json" => ToJson(table),
            "txt" => ToText(table),
            "html" => ToHtml(table),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unbekanntes Format."),
        };

        public static string ToCsv(ReportTable table)
        {
            ArgumentNullException.ThrowIfNull(table);
            var text = new StringBuilder();
            // The header row comes first. Every cell, header or data, goes through Csv for
            // escaping, and a null cell becomes empty.
            text.AppendLine(string.Join(';', table.Columns.Select(Csv)));
            foreach (IReadOnlyList<string> row in table.Rows)
            {
                text.AppendLine(string.Join(';', row.Select(Csv)));
            }

            return text.ToString();
        }

        public static string ToJson(ReportTable table)
        {
            ArgumentNullException.ThrowIfNull(table);
            // Each row becomes a dictionary keyed by column name. Columns [Name, Version] with the
            // row ["Audio"] give {"Name":"Audio","Version":""}. Duplicate column names make
            // ToDictionary throw ArgumentException.
            var rows = table.Rows.Select(r => table.Columns
                .Select((c, i) => new { c, v = i < r.Count ? r[i] : "" })
                .ToDictionary(x => x.c, x => x.v)).ToList();

            // No naming policy is set, so Title and Subtitle keep their capitalised property names
            // as JSON keys, while the other keys are lowercase.
            var payload = new
            {
                format = "TreiberPilot.Table",
                version = 1,
                table.Title,
                table.Subtitle,
                created = table.CreatedAt,
                columns = table.Columns,
                rows,
                notes = table.Notes,
            };

            return JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            });
        }

        public static string ToText(ReportTable table)
        {
            ArgumentNullException.ThrowIfNull(table);
            var text = new StringBuilder();
            text.AppendLine(table.Title);
            // The underline follows the title length but is clamped to between 10 and 80
            // characters: a 5-character title gets 10 "=", a 100-character title gets 80.
            text.AppendLine(new string('=', Math.Min(80, Math.Max(table.Title.Length, 10))));
            text.AppendLine(table.Subtitle);
            text.AppendLine("Erstellt: " + Format(table.CreatedAt));
            text.AppendLine();

            // Padding every label to the longest column name lines up the " : " separators. With
            // "Name" and "Hersteller", both labels become 10 characters wide.
            var width = table.Columns.Count == 0 ? 0 : table.Columns.Max(c => c.Length);
            foreach (IReadOnlyList<string> row in table.Rows)
            {
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    string value = i < row.Count ? row[i] : "";
                    // Blank cells are skipped, so each row block lists only the fields that have a
                    // value.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        text.Append(table.Columns[i].PadRight(width)).Append(" : ").AppendLine(value);
                    }
                }

                text.AppendLine(new string('-', 40));
            }

            if (table.Rows.Count == 0)
            {
                text.AppendLine("Keine Einträge.");
            }

            foreach (string note in table.Notes)
            {
                text.AppendLine().Append("Hinweis: ").AppendLine(note);
            }

            return text.ToString();
        }

        public static string ToHtml(ReportTable table)
        {
            ArgumentNullException.ThrowIfNull(table);
            static string E(string s) => WebUtility.HtmlEncode(s);

            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang=\"de\"><head><meta charset=\"utf-8\">");
            // This policy forbids scripts, images and every external load. It allows only inline
            // styles, which the style element below needs.
            html.AppendLine("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">");
            html.Append("<title>").Append(E(table.Title)).AppendLine("</title>");
            html.AppendLine(
                "<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#1b1f2a}" +
                "h1{font-size:22px;margin:0 0 4px}p.sub{color:#555;margin:0 0 16px}" +
                "table{border-collapse:collapse;width:100%;font-size:13px}" +
                "th,td{border-bottom:1px solid #ddd;padding:6px 8px;text-align:left;vertical-align:top}" +
                "th{background:#f1f3f8}p.note{color:#555;font-size:12px}</style></head><body>");
            html.Append("<h1>").Append(E(table.Title)).AppendLine("</h1>");
            html.Append("<p class=\"sub\">").Append(E(table.Subtitle))
                .Append(" · erstellt ").Append(E(Format(table.CreatedAt))).AppendLine("</p>");

            html.Append("<table><thead><tr>");
            foreach (string column in table.Columns)
            {
                html.Append("<th>").Append(E(column)).Append("</th>");
            }

            html.AppendLine("</tr></thead><tbody>");
            foreach (IReadOnlyList<string> row in table.Rows)
            {
                html.Append("<tr>");
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    // Every cell, like the title, subtitle, headers and notes, goes through
                    // HtmlEncode, so markup inside a value is shown as text.
                    html.Append("<td>").Append(E(i < row.Count ? row[i] : "")).Append("</td>");
                }

                html.AppendLine("</tr>");
            }

            if (table.Rows.Count == 0)
            {
                // The colspan makes the "no entries" cell span the full header width.
                html.Append("<tr><td colspan=\"")
                    .Append(table.Columns.Count.ToString(CultureInfo.InvariantCulture))
                    .AppendLine("\">Keine Einträge.</td></tr>");
            }

            html.AppendLine("</tbody></table>");
            foreach (string note in table.Notes)
            {
                html.Append("<p class=\"note\">").Append(E(note)).AppendLine("</p>");
            }

            html.AppendLine("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Converts to the local time zone of the running machine. The invariant culture keeps the
        /// day.month.year 24-hour pattern and its separators fixed.
        /// </summary>
        public static string Format(DateTimeOffset time) =>
            time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

        private static string Csv(string? value)
        {
            string text = value ?? "";
            // A leading apostrophe makes spreadsheet programs show the cell as text instead of
            // evaluating it as a formula: "=SUM(A1)" is written as "'=SUM(A1)".
            if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            {
                text = "'" + text;
            }

            // A value is quoted only if it contains a separator, quote or line break, or has
            // leading or trailing spaces. "a;b" becomes "a;b" in quotes, and an embedded quote is
            // doubled.
            if (text.IndexOfAny([';', '"', '\n', '\r']) < 0 && !text.StartsWith(' ') && !text.EndsWith(' '))
            {
                return text;
            }

            return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }
    }
}
