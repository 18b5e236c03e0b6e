using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// The Installed Driver Inventory. <c>installed_drivers</c> gains the bound package's
/// original INF name (<c>original_inf_name</c>), its signer name and an inbox-driver marker.
/// <c>driver_packages</c> is the device-independent inventory of the driver store:
/// one row per published name (case-insensitive).
/// </summary>
public sealed class Migration0003DriverInventory : IMigration
{
    public int Version => 3;

    public string Name => "DriverInventory";

    /// <summary>
    /// is_inbox defaults to 0, so drivers recorded before this migration read as not inbox.
    /// original_inf_name and signer_name start as NULL for them. published_name collides across
    /// letter case, so a second row that differs only in case is rejected. The provider index uses
    /// the default case-sensitive collation.
    /// </summary>
    private const string Sql = """
        ALTER TABLE installed_drivers ADD COLUMN original_inf_name TEXT    NULL;
        ALTER TABLE installed_drivers ADD COLUMN signer_name       TEXT    NULL;
        ALTER TABLE installed_drivers ADD COLUMN is_inbox          INTEGER NOT NULL DEFAULT 0;

        CREATE TABLE driver_packages (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            published_name TEXT    NOT NULL UNIQUE COLLATE NOCASE,
            original_name  TEXT    NULL,
            provider       TEXT    NULL,
            class_name     TEXT    NULL,
            class_guid     TEXT    NULL,
            version        TEXT    NULL,
            driver_date    TEXT    NULL,
            signer_name    TEXT    NULL,
            is_extension   INTEGER NOT NULL DEFAULT 0,
            last_seen      TEXT    NOT NULL
        );
        CREATE INDEX ix_driver_packages_provider ON driver_packages (provider);
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
