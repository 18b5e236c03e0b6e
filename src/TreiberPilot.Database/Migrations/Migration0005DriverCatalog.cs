using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Online driver search: vendor version formats coexist in one catalog, so candidates
/// keep the displayed version (<c>vendor_version</c>) and add signer evidence
/// (<c>signer_name</c>). The unique index keys a candidate by source + hardware id +
/// catalog version, making re-caching idempotent.
/// The scan also records whether an online search was performed, separating "no online
/// check was performed" from "the check found nothing".
/// </summary>
public sealed class Migration0005DriverCatalog : IMigration
{
    public int Version => 5;

    public string Name => "DriverCatalog";

    /// <summary>
    /// Creating the unique index fails if cached candidates already repeat the key. Only
    /// hardware_id ignores letter case, while source_name and version must match exactly. Earlier
    /// scans read online_searched as 0, which means no online check was performed.
    /// </summary>
    private const string Sql = """
        ALTER TABLE driver_catalog ADD COLUMN vendor_version TEXT NULL;
        ALTER TABLE driver_catalog ADD COLUMN signer_name    TEXT NULL;
        CREATE UNIQUE INDEX ux_driver_catalog_source_hardware_version
            ON driver_catalog (source_name, hardware_id COLLATE NOCASE, version);
        ALTER TABLE scan_history ADD COLUMN online_searched INTEGER NOT NULL DEFAULT 0;
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
