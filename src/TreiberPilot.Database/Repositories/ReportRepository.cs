/*
 * Records generated report files in the SQLite diagnostic_reports table and lists them back newest
 * first, optionally only from a given time on. Each method opens and disposes its own connection
 * from the factory.
 */
using System.Globalization;
using Dapper;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

/// <summary>Sqlite-Implementierung der Bericht-Historie (<see cref="IReportRepository" />).</summary>
public sealed class ReportRepository : IReportRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public ReportRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Every new row gets the fixed status 'Created'. CreatedAt is stored as a UTC round-trip
    /// string.
    /// </summary>
    public async Task AddAsync(ReportRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO diagnostic_reports (report_type, report_path, created_at, status) VALUES (@Type, @Path, @Date, 'Created');",
            new
            {
                Type = record.ReportType,
                Path = record.Path,
                Date = record.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ReportRecord>> GetAsync(DateTimeOffset? since, int max, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(max);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT report_type AS Type, report_path AS Path, created_at AS Date FROM diagnostic_reports
            WHERE @Since IS NULL OR created_at >= @Since
            ORDER BY created_at DESC, id DESC
            LIMIT @Max;
            """,
            new { Since = since?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), Max = max },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        // RoundtripKind keeps the stored offset when parsing.
        return rows.Select(r => new ReportRecord(r.Type, r.Path, DateTimeOffset.Parse(r.Date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))).ToList();
    }

    private sealed class Row
    {
        public string Type { get; set; } = "";
        public string Path { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
