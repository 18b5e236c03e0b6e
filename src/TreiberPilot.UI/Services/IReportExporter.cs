/*
 * Contract for writing reports: tables in one of the listed Formats, and plain text with an
 * extension and creation time given by the caller, each under a base file name and a report type.
 */
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.UI.Services;

/// <summary>Speichert Berichte im Berichtsordner und vermerkt sie im Berichtsarchiv.</summary>
public interface IReportExporter
{
    IReadOnlyList<string> Formats { get; }

    string ReportsDirectory { get; }

    Task<string> SaveTableAsync(ReportTable table, string format, string fileBaseName, string reportType, CancellationToken cancellationToken = default);

    Task<string> SaveTextAsync(string content, string extension, string fileBaseName, string reportType, DateTimeOffset createdAt,
        CancellationToken cancellationToken = default);
}
