using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Driver Backups: the append-only <c>driver_backups</c> table exists since v1;
/// this completes it — the device's human-readable name, the bound driver package's
/// INF name and provider, the file count and total size, and a user-presentable result
/// message. Existing rows remain valid (all new columns are nullable). The
/// <c>device_instance_id</c> index supports lookups by instance id.
/// </summary>
public sealed class Migration0008DriverBackups : IMigration
{
    public int Version => 8;

    public string Name => "DriverBackups";

    /// <summary>
    /// file_count and bytes are NULL for backups made before this migration, which is distinct from
    /// an empty backup of 0 files. Like the instance-id index on update_history, this index serves
    /// only COLLATE NOCASE comparisons.
    /// </summary>
    private const string Sql = """
        ALTER TABLE driver_backups ADD COLUMN device_name TEXT    NULL;
        ALTER TABLE driver_backups ADD COLUMN inf_name    TEXT    NULL;
        ALTER TABLE driver_backups ADD COLUMN provider    TEXT    NULL;
        ALTER TABLE driver_backups ADD COLUMN file_count  INTEGER NULL;
        ALTER TABLE driver_backups ADD COLUMN bytes       INTEGER NULL;
        ALTER TABLE driver_backups ADD COLUMN message     TEXT    NULL;
        CREATE INDEX ix_driver_backups_device_instance_id ON driver_backups (device_instance_id COLLATE NOCASE);
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
