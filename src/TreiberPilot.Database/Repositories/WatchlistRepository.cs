/*
 * Keeps the device watchlist in the watchlist table through Dapper, opening a fresh connection
 * from the factory for each call and disposing it before returning. An entry is added with only
 * its identity and time added, then filled in by UpdateAsync with each check's results. Entries
 * are read back ordered by name and removed by instance id. Timestamps are stored as UTC ISO 8601
 * text through Format and read back with Parse, and statuses are stored as DriverStatus names.
 */
using System.Globalization;

using Dapper;

using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

public sealed class WatchlistRepository : IWatchlistRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public WatchlistRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyList<WatchlistEntry>> GetAllAsync(CancellationToken cancellationToken)
    {
        var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            // The column aliases match Row's property names so Dapper can map them. The ordering
            // ignores letter case.
            var rows = await connection.QueryAsync<Row>(new CommandDefinition(
                """
                SELECT device_instance_id AS InstanceId, device_name AS Name, added_at AS AddedAt, last_checked_at AS CheckedAt,
                       last_status AS Status, last_offered_version AS Offered, last_message AS Message, notified_version AS Notified
                FROM watchlist ORDER BY device_name COLLATE NOCASE;
                """,
                cancellationToken: cancellationToken)).ConfigureAwait(false);

            // added_at is NOT NULL, so Parse always yields a value here. A status text that is
            // null or not a DriverStatus name becomes null instead of throwing.
            return rows.Select(r => new WatchlistEntry(
                r.InstanceId,
                r.Name,
                Parse(r.AddedAt)!.Value,
                Parse(r.CheckedAt),
                Enum.TryParse<DriverStatus>(r.Status, out var status) ? status : null,
                r.Offered,
                r.Message,
                r.Notified)).ToList();
        }
    }

    public async Task AddAsync(WatchlistEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            // Only the identity columns are written, so the check fields start NULL.
            // device_instance_id is UNIQUE with NOCASE collation, so an id differing only in case
            // from an existing one changes nothing and the first name and added_at stay.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO watchlist (device_instance_id, device_name, added_at) VALUES (@InstanceId, @Name, @AddedAt)
                ON CONFLICT(device_instance_id) DO NOTHING;
                """,
                new { InstanceId = entry.DeviceInstanceId, Name = entry.DeviceName, AddedAt = Format(entry.AddedAt) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
    }

    public async Task RemoveAsync(string deviceInstanceId, CancellationToken cancellationToken)
    {
        var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            // The match uses the column's NOCASE collation. An unknown id deletes nothing and
            // raises no error.
            await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM watchlist WHERE device_instance_id = @InstanceId;",
                new { InstanceId = deviceInstanceId },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
    }

    public async Task UpdateAsync(IReadOnlyList<WatchlistEntry> entries, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (connection)
        {
            // All entries are written in one transaction. If any update throws or is cancelled,
            // disposing the uncommitted transaction rolls back the earlier updates too.
            var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using (transaction)
            {
                foreach (var entry in entries)
                {
                    // UPDATE touches only rows that already exist, so an entry never added through
                    // AddAsync is skipped without error. added_at is never changed here.
                    await connection.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE watchlist SET device_name = @Name, last_checked_at = @CheckedAt, last_status = @Status,
                               last_offered_version = @Offered, last_message = @Message, notified_version = @Notified
                        WHERE device_instance_id = @InstanceId;
                        """,
                        new
                        {
                            InstanceId = entry.DeviceInstanceId,
                            Name = entry.DeviceName,
                            CheckedAt = entry.LastCheckedAt is { } checkedAt ? Format(checkedAt) : null,
                            Status = entry.LastStatus?.ToString(),
                            Offered = entry.LastOfferedVersion,
                            Message = entry.LastMessage,
                            Notified = entry.NotifiedVersion,
                        },
                        transaction: transaction,
                        cancellationToken: cancellationToken)).ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Converts to UTC before formatting, so 14:30 at +02:00 is stored as 12:30 with a +00:00
    /// offset.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads back the offset Format wrote, so values return with a zero offset. A
    /// null column stays null.
    /// </summary>
    private static DateTimeOffset? Parse(string? value) => value is null
        ? null
        : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private sealed class Row
    {
        public string InstanceId { get; set; } = "";
        public string Name { get; set; } = "";
        public string AddedAt { get; set; } = "";
        public string? CheckedAt { get; set; }
        public string? Status { get; set; }
        public string? Offered { get; set; }
        public string? Message { get; set; }
        public string? Notified { get; set; }
    }
}
