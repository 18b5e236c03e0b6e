using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// The device watchlist: the operator adds a device by its DeviceInstanceId, and the
/// last check's status, offered version, message and notified version are kept per device.
/// Instance-id lookup is case-insensitive.
/// </summary>
public sealed class Migration0009Watchlist : IMigration
{
    public int Version => 9;

    public string Name => "Watchlist";

    /// <summary>
    /// NOCASE on device_instance_id makes both UNIQUE and equality case-insensitive, and the
    /// repository's ON CONFLICT and DELETE rely on this. SQLite's NOCASE folds only ASCII letters.
    /// The timestamps hold the repository's UTC round-trip text.
    /// </summary>
    private const string Sql = """
        CREATE TABLE watchlist (
            id                   INTEGER PRIMARY KEY AUTOINCREMENT,
            device_instance_id   TEXT    NOT NULL COLLATE NOCASE UNIQUE,
            device_name          TEXT    NOT NULL,
            added_at             TEXT    NOT NULL,
            last_checked_at      TEXT    NULL,
            last_status          TEXT    NULL,
            last_offered_version TEXT    NULL,
            last_message         TEXT    NULL,
            notified_version     TEXT    NULL
        );
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
