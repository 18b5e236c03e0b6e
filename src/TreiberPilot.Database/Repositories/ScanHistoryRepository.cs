/*
 * Persists scan summaries to the SQLite scan_history table and reads the most recent ones back.
 * AddAsync flattens a ScanHistoryEntry into column values and returns the id that SQLite assigns.
 * GetRecentAsync reads rows into the private Row class, and ToEntry turns each one back into an
 * entry. Counts are 64-bit integers in the database and int in the model, and OnlineSearched is
 * stored as 0 or 1.
 */
using System.Globalization;
using Dapper;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

/// <summary>Sqlite-Implementierung der Scan-Historie (<see cref="IScanHistoryRepository" />).</summary>
public sealed class ScanHistoryRepository : IScanHistoryRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public ScanHistoryRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns the new row's id. The RETURNING clause and ExecuteScalarAsync deliver it from the
    /// same statement, so no second query is needed.
    /// </summary>
    public async Task<long> AddAsync(ScanHistoryEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string insert =
            """
            INSERT INTO scan_history (scan_date, devices_scanned, updates_found, errors_found, duration_ms, status,
                                      current_found, missing_found, unknown_found, verification_found, incompatible_found, message,
                                      online_searched)
            VALUES (@ScanDate, @DevicesScanned, @UpdatesFound, @ErrorsFound, @DurationMs, @Status,
                    @CurrentFound, @MissingFound, @UnknownFound, @VerificationFound, @IncompatibleFound, @Message,
                    @OnlineSearched)
            RETURNING id;
            """;

        // The cast cuts Duration to whole milliseconds: for example, 1234.9 ms is stored as 1234.
        // Outcome is stored by name in status.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            insert,
            new
            {
                ScanDate = entry.ScanDate.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                DevicesScanned = entry.DevicesScanned,
                UpdatesFound = entry.UpdatesFound,
                ErrorsFound = entry.ErrorsFound,
                DurationMs = (long)entry.Duration.TotalMilliseconds,
                Status = entry.Outcome.ToString(),
                CurrentFound = entry.CurrentFound,
                MissingFound = entry.MissingFound,
                UnknownFound = entry.UnknownFound,
                VerificationFound = entry.VerificationFound,
                IncompatibleFound = entry.IncompatibleFound,
                Message = entry.Message,
                OnlineSearched = entry.OnlineSearched ? 1 : 0
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// count must be at least one. Rows are ordered by the stored scan_date text, which matches
    /// time order for rows that AddAsync writes as fixed-width UTC round-trip strings. The id
    /// breaks ties between equal dates.
    /// </summary>
    public async Task<IReadOnlyList<ScanHistoryEntry>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string query =
            """
            SELECT id, scan_date AS ScanDate, devices_scanned AS DevicesScanned, updates_found AS UpdatesFound,
                   errors_found AS ErrorsFound, duration_ms AS DurationMs, status AS Status, current_found AS CurrentFound,
                   missing_found AS MissingFound, unknown_found AS UnknownFound, verification_found AS VerificationFound,
                   incompatible_found AS IncompatibleFound, message AS Message,
                   online_searched AS OnlineSearched
            FROM scan_history
            ORDER BY scan_date DESC, id DESC
            LIMIT @count;
            """;

        var rows = await connection.QueryAsync<Row>(new CommandDefinition(query, new { count }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(ToEntry).ToList();
    }

    /// <summary>
    /// Reverses AddAsync. Counts come back as long and are cast to int, and the duration is rebuilt
    /// from milliseconds. A status that is not an OperationOutcome name becomes Failed, and any
    /// non-zero online_searched reads as true.
    /// </summary>
    private static ScanHistoryEntry ToEntry(Row row)
    {
        return new ScanHistoryEntry
        {
            Id = row.Id,
            ScanDate = DateTimeOffset.Parse(row.ScanDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            DevicesScanned = (int)row.DevicesScanned,
            UpdatesFound = (int)row.UpdatesFound,
            ErrorsFound = (int)row.ErrorsFound,
            Duration = TimeSpan.FromMilliseconds(row.DurationMs),
            Outcome = Enum.TryParse<OperationOutcome>(row.Status, out var o) ? o : OperationOutcome.Failed,
            CurrentFound = (int)row.CurrentFound,
            MissingFound = (int)row.MissingFound,
            UnknownFound = (int)row.UnknownFound,
            VerificationFound = (int)row.VerificationFound,
            IncompatibleFound = (int)row.IncompatibleFound,
            Message = row.Message,
            OnlineSearched = row.OnlineSearched != 0
        };
    }

    /// <summary>
    /// Dapper fills these properties by name from the query's aliases. The id column maps to Id
    /// because Dapper matches names without regard to case.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; init; }
        public string ScanDate { get; init; } = "";
        public long DevicesScanned { get; init; }
        public long UpdatesFound { get; init; }
        public long ErrorsFound { get; init; }
        /// <summary>
        /// Whole milliseconds, as AddAsync truncated them.
        /// </summary>
        public long DurationMs { get; init; }
        public string Status { get; init; } = "";
        public long CurrentFound { get; init; }
        public long MissingFound { get; init; }
        public long UnknownFound { get; init; }
        public long VerificationFound { get; init; }
        public long IncompatibleFound { get; init; }
        /// <summary>
        /// The only nullable column here; it passes to the entry unchanged.
        /// </summary>
        public string? Message { get; init; }
        public long OnlineSearched { get; init; }
    }
}
