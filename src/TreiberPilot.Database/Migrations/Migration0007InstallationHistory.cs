using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Installation History: the append-only <c>update_history</c> table gains the
/// attribution a history entry needs — the device's human-readable name, the candidate's
/// source, the target hardware ID, the version installed, restart requirement, the exit
/// code, a user-presentable message, the SHA-256 of the installed package, the rollback
/// backup path and its message, and the restore point message. Existing rows remain valid
/// (all new columns are nullable). The <c>device_instance_id</c> index supports lookups
/// by instance id.
/// </summary>
public sealed class Migration0007InstallationHistory : IMigration
{
    public int Version => 7;

    public string Name => "InstallationHistory";

    /// <summary>
    /// Every new column is nullable, so rows written before this migration hold NULL in all of
    /// them. restart is TEXT, not a 0/1 flag. The index uses NOCASE while device_instance_id keeps
    /// the default collation, so SQLite uses it only for comparisons written with COLLATE NOCASE. A
    /// plain equality lookup is case-sensitive and cannot use it.
    /// </summary>
    private const string Sql = """
        ALTER TABLE update_history ADD COLUMN device_name           TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN source_name           TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN hardware_id           TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN installed_version     TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN restart               TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN exit_code             INTEGER NULL;
        ALTER TABLE update_history ADD COLUMN message               TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN package_sha256        TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN backup_path           TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN backup_message        TEXT    NULL;
        ALTER TABLE update_history ADD COLUMN restore_point_message TEXT    NULL;
        CREATE INDEX ix_update_history_device_instance_id ON update_history (device_instance_id COLLATE NOCASE);
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
