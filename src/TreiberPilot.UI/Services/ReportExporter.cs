/*
 * Writes a report table or a ready-made text into the reports folder under a time-stamped name,
 * then records the file in the report history. PDF tables are rendered on a thread-pool thread;
 * all other formats go through TableReportWriter as UTF-8 text with a BOM. A failure to record the
 * file only logs a warning, so the saved path is still returned.
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.UI.Services;

/// <inheritdoc cref="IReportExporter" />
public sealed class ReportExporter : IReportExporter
{
    private readonly IAppPaths _paths;
    private readonly IReportRepository _reports;
    private readonly ILogger<ReportExporter> _logger;
    private readonly ILicenseService? _license;

    public ReportExporter(IAppPaths paths, IReportRepository reports, ILogger<ReportExporter> logger, ILicenseService? license = null)
    {
        _license = license;
        _paths = paths;
        _reports = reports;
        _logger = logger;
    }

    public IReadOnlyList<string> Formats { get; } = ["pdf", "html", "csv", "json", "txt"];

    public string ReportsDirectory => _paths.ReportsDirectory;

    public async Task<string> SaveTableAsync(ReportTable table, string format, string fileBaseName, string reportType, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The format must match one entry of Formats exactly; Contains compares case-sensitively
        // here, so "PDF" is rejected.
        if (!Formats.Contains(format))
        {
            throw new ArgumentOutOfRangeException(nameof(format), format, "Unbekanntes Format.");
        }
        // The license check applies only to PDF and only when a license service was injected.
        // Without one, PDF export is not restricted.
        if (format == "pdf" && _license is not null && !_license.IsEnabled(ProFeature.ExportPdf))
        {
            throw new ProFeatureLockedException(ProFeature.ExportPdf);
        }

        // The path is resolved, and the folder created, before any content is produced; an invalid
        // name fails early.
        var path = TargetPath(fileBaseName, format, table.CreatedAt);
        if (format == "pdf")
        {
            // Die PDF-Erzeugung läuft auf einem Hintergrundfaden; sie liest nur die fertige Tabelle.
            var content = await Task.Run(() => PdfTableReportWriter.Write(table), cancellationToken)
                .ConfigureAwait(false);
            await File.WriteAllBytesAsync(path, content, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // UTF-8 mit BOM: Excel öffnet CSV sonst mit falscher Kodierung.
            await File.WriteAllTextAsync(path, TableReportWriter.Write(table, format), new UTF8Encoding(true), cancellationToken)
                .ConfigureAwait(false);
        }

        // The history entry is written only after the file is on disk.
        await RecordAsync(reportType, path, table.CreatedAt, cancellationToken).ConfigureAwait(false);
        return path;
    }

    public async Task<string> SaveTextAsync(string content, string extension, string fileBaseName, string reportType, DateTimeOffset createdAt, CancellationToken cancellationToken)
    {
        // Unlike SaveTableAsync, the extension is not checked against Formats; only invalid
        // file-name characters are refused.
        var path = TargetPath(fileBaseName, extension, createdAt);

        await File.WriteAllTextAsync(path, content, new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
        await RecordAsync(reportType, path, createdAt, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private string TargetPath(string fileBaseName, string extension, DateTimeOffset createdAt)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Rejecting characters such as path separators keeps the file inside the reports folder.
        if (fileBaseName.IndexOfAny(invalid) >= 0 || extension.IndexOfAny(invalid) >= 0)
        {
            throw new ArgumentException("Ungültiger Dateiname.", nameof(fileBaseName));
        }

        Directory.CreateDirectory(_paths.ReportsDirectory);
        // The stamp uses local time with one-second resolution, so two saves with the same base
        // name and extension in the same second get the same path, and the later write replaces
        // the earlier file.
        var stamp = createdAt.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        return Path.Combine(_paths.ReportsDirectory, $"{fileBaseName}-{stamp}.{extension}");
    }

    private async Task RecordAsync(string reportType, string path, DateTimeOffset createdAt, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Bericht gespeichert: {Type} {Path}", reportType, path);
        // Cancellation is passed on to the caller, while any other exception from the repository
        // is logged and swallowed.
        try
        {
            await _reports.AddAsync(new ReportRecord(reportType, path, createdAt), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Der Verlauf ist Zugabe – der Bericht liegt auch ohne Eintrag im Ordner.
            _logger.LogWarning(exception, "Bericht konnte nicht im Verlauf festgehalten werden");
        }
    }
}
