/*
 * Renders a ReportTable as an A4 landscape PDF and returns its bytes. Column widths are fixed once
 * from the text lengths of all rows. Rows are then laid out top to bottom, moving to a new page
 * whenever the next row would cross the bottom margin. Every page repeats the header row and
 * carries a page number, but only the first page shows the title and subtitle. Notes follow after
 * the rows. Wrap does all line breaking and is used both for measuring row heights and for
 * drawing.
 */
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using TreiberPilot.Core.Services;

namespace TreiberPilot.UI.Services;

/// <summary>Eine Berichtstabelle als PDF im A4-Querformat.</summary>
public static class PdfTableReportWriter
{
    private const double Margin = 36;
    private const double CellPadding = 4;
    private static readonly object FontLock = new();
    /// <summary>
    /// Guarded by FontLock, because Write can run on several thread-pool threads at once when
    /// called through Task.Run.
    /// </summary>
    private static bool _fontsConfigured;

    public static byte[] Write(ReportTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        ConfigureFonts();

        using var document = new PdfDocument();
        document.Info.Title = table.Title;
        document.Info.Creator = "TreiberPilot";

        var title = new XFont("Arial", 16, XFontStyleEx.Bold);
        var font = new XFont("Arial", 8.5, XFontStyleEx.Regular);
        var bold = new XFont("Arial", 8.5, XFontStyleEx.Bold);
        var small = new XFont("Arial", 7.5, XFontStyleEx.Regular);

        // The width comes from the landscape A4 width, 297 mm or about 841.9 pt. Minus two 36 pt
        // margins, that leaves about 769.9 pt for all columns.
        var widths = ColumnWidths(table, PdfPageWidth() - Margin * 2, font, bold);
        PdfPage? page = null;
        XGraphics? gfx = null;
        double y = 0;
        var pageNumber = 0;

        // Moving to a new page disposes the previous page's graphics, then sets y back to the top
        // margin and draws the header row. The page variables are shared with the loops below
        // through this closure.
        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            gfx = XGraphics.FromPdfPage(page);
            pageNumber++;
            y = Margin;

            // Only the first page gets the title and the wrapped subtitle with the creation time,
            // so later pages start their header row directly at the top margin.
            if (pageNumber == 1)
            {
                gfx.DrawString(table.Title, title, XBrushes.Black, new XPoint(Margin, y + 14));
                y += 24;
                foreach (var line in Wrap(gfx, $"{table.Subtitle} · erstellt {TableReportWriter.Format(table.CreatedAt)}",
                             small, page.Width.Point - Margin * 2))
                {
                    gfx.DrawString(line, small, XBrushes.DimGray, new XPoint(Margin, y + 8));
                    y += 10;
                }
                y += 8;
            }

            y = DrawRow(gfx, table.Columns, widths, y, bold, XBrushes.Black, new XSolidBrush(XColor.FromArgb(241, 243, 248)));
            // The page number sits inside the bottom margin, right-aligned to the table width.
            gfx.DrawString($"Seite {pageNumber}", small, XBrushes.DimGray,
                new XRect(Margin, page.Height.Point - Margin + 10, page.Width.Point - Margin * 2, 10),
                XStringFormats.TopRight);
        }

        NewPage();
        // All pages share one size, so the bottom limit from the first page holds for every later
        // one.
        var bottom = page!.Height.Point - Margin;

        foreach (var row in table.Rows)
        {
            var height = RowHeight(gfx!, row, widths, font);
            // The height is measured before drawing, so a row that does not fit moves whole to the
            // next page below a fresh header row.
            if (y + height > bottom)
            {
                NewPage();
            }

            y = DrawRow(gfx!, row, widths, y, font, XBrushes.Black);
        }

        // Without any rows, the page holds only the header row and this line.
        if (table.Rows.Count == 0)
        {
            gfx!.DrawString("Keine Einträge.", font, XBrushes.Black, new XPoint(Margin, y + 12));
            y += 18;
        }

        y += 8;
        foreach (var note in table.Notes)
        {
            foreach (var line in Wrap(gfx!, $"Hinweis: {note}", small, page.Width.Point - Margin * 2))
            {
                // Notes are checked line by line, so a long note can be split across pages.
                if (y + 10 > bottom)
                {
                    NewPage();
                }
                gfx!.DrawString(line, small, XBrushes.DimGray, new XPoint(Margin, y + 8));
                y += 10;
            }
        }

        // The last page's graphics is disposed before saving, just as NewPage does for earlier
        // pages. closeStream: false keeps the memory stream open so its bytes can be read.
        gfx?.Dispose();
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>PdfSharp braucht eine Schriftquelle – unter Windows die Windows-Schriften.</summary>
    private static void ConfigureFonts()
    {
        // Sets the process-wide PdfSharp font setting once per process; the flag skips the
        // assignment on later calls.
        lock (FontLock)
        {
            if (!_fontsConfigured)
            {
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                _fontsConfigured = true;
            }
        }
    }

    private static double PdfPageWidth() => XUnit.FromMillimeter(297).Point;

    /// <summary>
    /// Widths are first shared out in proportion to a weight per column, then raised to each
    /// column's minimum width.
    /// </summary>
    private static double[] ColumnWidths(ReportTable table, double total, XFont font, XFont headerFont)
    {
        var columns = table.Columns.Count;
        var weights = new double[columns];
        var minimum = new double[columns];
        // Messkontext ohne Seite – nur zum Ausmessen der Texte.
        var measure = XGraphics.CreateMeasureContext(
            new XSize(total, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);

        for (var index = 0; index < columns; index++)
        {
            // Rows shorter than the column list count as empty cells. DefaultIfEmpty keeps Average
            // from failing on a table with no rows.
            var samples = table.Rows
                .Select(r => index < r.Count ? r[index] : "")
                .DefaultIfEmpty("")
                .ToList();

            // Gewicht: Zeichenzahl, begrenzt – eine sehr lange Spalte bekommt nie alles.
            weights[index] = Math.Clamp(
                Math.Max(table.Columns[index].Length, samples.Average(s => s.Length) * 1.2), 6, 60);

            // Mindestbreite: das breiteste Wort (bis 20 Zeichen) oder die Überschrift.
            minimum[index] = samples.SelectMany(s => s.Split(' '))
                .Where(w => w.Length is > 0 and <= 20)
                .Select(w => measure.MeasureString(w, font).Width)
                .Append(measure.MeasureString(table.Columns[index], headerFont).Width)
                .Max() + CellPadding * 2 + 1;
        }

        // Example: weights 12 and 36 of 769.9 pt give 192.5 pt and 577.4 pt. A column with a
        // header "Nr" and cells averaging 3 characters gets max(2, 3.6) = 3.6, raised to the floor
        // of 6.
        var sum = weights.Sum();
        var widths = weights.Select(w => total * w / sum).ToArray();

        // Spalten nicht unter ihre Mindestbreite schrumpfen lassen; der Fehlbetrag wird
        // anteilig von den Spalten mit Spielraum abgezogen.
        for (var pass = 0; pass < 3; pass++)
        {
            // Example: widths 600 and 100 with minimums 50 and 150. The second column is raised to
            // 150, a shortfall of 50. The first column has 550 of slack and gives up 50·550/550 =
            // 50, which ends at 550 + 150 = 700.
            var shortfall = 0.0;
            for (var index = 0; index < columns; index++)
            {
                if (widths[index] < minimum[index])
                {
                    shortfall += minimum[index] - widths[index];
                    widths[index] = minimum[index];
                }
            }

            var flexible = Enumerable.Range(0, columns)
                .Where(i => widths[i] > minimum[i])
                .Sum(i => widths[i] - minimum[i]);
            // When the shortfall is larger than all slack, the proportional cuts push columns
            // below their minimums. The next pass clamps those columns again, for at most three
            // passes.
            if (shortfall <= 0 || flexible <= 0)
            {
                break;
            }

            for (var index = 0; index < columns; index++)
            {
                if (widths[index] > minimum[index])
                {
                    widths[index] -= shortfall * (widths[index] - minimum[index]) / flexible;
                }
            }
        }

        return widths;
    }

    private static double RowHeight(XGraphics gfx, IReadOnlyList<string> cells, double[] widths, XFont font)
    {
        // A row is as tall as its cell with the most wrapped lines, plus padding above and below.
        // Wrap returns at least one line, even for an empty cell.
        var lineHeight = font.GetHeight() + 1;
        var lines = 1;
        for (var index = 0; index < widths.Length; index++)
        {
            lines = Math.Max(lines, Wrap(gfx, index < cells.Count ? cells[index] : "", font, widths[index] - CellPadding * 2).Count);
        }
        return lines * lineHeight + CellPadding * 2;
    }

    private static double DrawRow(XGraphics gfx, IReadOnlyList<string> cells, double[] widths, double y,
        XFont font, XBrush brush, XBrush? background = null)
    {
        var height = RowHeight(gfx, cells, widths, font);
        var lineHeight = font.GetHeight() + 1;

        if (background is not null)
        {
            // The background spans the summed column widths, which can differ from the page's
            // usable width when columns were raised to their minimums.
            gfx.DrawRectangle(background, Margin, y, widths.Sum(), height);
        }

        var x = Margin;
        for (var index = 0; index < widths.Length; index++)
        {
            var lineY = y + CellPadding;
            foreach (var line in Wrap(gfx, index < cells.Count ? cells[index] : "", font, widths[index] - CellPadding * 2))
            {
                // Each cell is drawn at the current x offset; lines beyond a shorter cell's
                // content simply leave its remaining height empty.
                gfx.DrawString(line, font, brush, new XRect(x + CellPadding, lineY, widths[index] - CellPadding * 2, lineHeight), XStringFormats.TopLeft);
                lineY += lineHeight;
            }
            x += widths[index];
        }

        // A thin grey rule under each row; the returned bottom edge becomes the next row's y.
        gfx.DrawLine(new XPen(XColor.FromArgb(221, 221, 221), 0.5), Margin, y + height, Margin + widths.Sum(), y + height);
        return y + height;
    }

    /// <summary>Text in Zeilen der gegebenen Breite umbrechen.</summary>
    public static IReadOnlyList<string> Wrap(XGraphics gfx, string text, XFont font, double width)
    {
        var lines = new List<string>();
        // Carriage returns are removed first, so both CRLF and LF start a new paragraph. Each
        // paragraph, even an empty one, adds at least one line.
        foreach (var paragraph in (text ?? "").Replace("\r", "", StringComparison.Ordinal).Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' '))
            {
                // Words are added greedily as long as the line with the next word still fits the
                // width.
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (gfx.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                    continue;
                }

                if (current.Length > 0)
                {
                    lines.Add(current);
                }

                // Ein einzelnes Wort, das auch für sich zu breit ist, wird selbst gerissen.
                current = word;
                // A word wider than the width is cut at the longest prefix that fits. The cut
                // never falls below one character, so a single character that is too wide is still
                // emitted and the loop ends.
                while (current.Length > 1 && gfx.MeasureString(current, font).Width > width)
                {
                    var cut = current.Length - 1;
                    while (cut > 1 && gfx.MeasureString(current[..cut], font).Width > width)
                    {
                        cut--;
                    }
                    lines.Add(current[..cut]);
                    current = current[cut..];
                }
            }
            lines.Add(current);
        }

        return lines;
    }
}
