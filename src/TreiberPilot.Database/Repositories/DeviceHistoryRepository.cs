/*
 * Reads device history events from SQLite through Dapper and turns each row into a
 * DeviceHistoryEntry, newest first. Each call opens its own connection from the injected factory
 * and disposes it when the call ends. The optional since filter is formatted as UTC round-trip
 * text and compared as text against the stored event dates.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

public sealed class DeviceHistoryRepository : IDeviceHistoryRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public DeviceHistoryRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyList<DeviceHistoryEntry>> GetAsync(DateTimeOffset? since, int max, CancellationToken cancellationToken)
    {
        // Zero or a negative max throws before any connection is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(max);
        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The left join keeps events whose instance id matches no device row. The name then falls
        // back to the raw instance id, and to a fixed label when the id is null too. Equal dates
        // are ordered by id so the result order is stable.
        const string Sql = """
                           SELECT h.event_date AS Date, h.event_type AS Type, h.device_instance_id AS InstanceId,
                                  COALESCE(d.device_name, h.device_instance_id, 'Alle Geräte') AS Name, h.description AS Description
                           FROM device_history h
                           LEFT JOIN devices d ON d.device_instance_id = h.device_instance_id
                           WHERE @Since IS NULL OR h.event_date >= @Since
                           ORDER BY h.event_date DESC, h.id DESC
                           LIMIT @Max;
                           """;
        // A null since binds as null, which makes the WHERE clause true for every row. Converting
        // to UTC first matters because text comparison only orders correctly against dates written
        // in the same UTC format.
        var parameters = new { Since = since?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), Max = max };
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(new CommandDefinition(Sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Unrecognised event type text reads back as Added, and a malformed date throws.
        return rows.Select(r => new DeviceHistoryEntry(
            DateTimeOffset.Parse(r.Date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            Enum.TryParse(r.Type, out DeviceHistoryEventType eventType) ? eventType : DeviceHistoryEventType.Added,
            r.InstanceId,
            r.Name,
            r.Description)).ToList();
    }

    private sealed class Row
    {
        public string Date { get; set; } = "";

        public string Type { get; set; } = "";

        public string? InstanceId { get; set; }

        public string Name { get; set; } = "";

        public string Description { get; set; } = "";
    }
}
