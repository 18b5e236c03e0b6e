using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Controlled download manager: the <c>downloads</c> table exists since v1;
/// this completes it — source/hardware/version attribution, the verification JSON,
/// a user-presentable error, and a case-insensitive hardware-id index.
/// </summary>
public sealed class Migration0006Downloads : IMigration
{
    public int Version => 6;

    public string Name => "Downloads";

    /// <summary>
    /// All new columns are nullable, so existing downloads stay valid. The index is NOCASE while
    /// the column keeps the default collation, so only comparisons written with COLLATE NOCASE can
    /// use it.
    /// </summary>
    private const string Sql = """
        ALTER TABLE downloads ADD COLUMN source_name       TEXT NULL;
        ALTER TABLE downloads ADD COLUMN version           TEXT NULL;
        ALTER TABLE downloads ADD COLUMN hardware_id       TEXT NULL;
        ALTER TABLE downloads ADD COLUMN verification_json TEXT NULL;
        ALTER TABLE downloads ADD COLUMN error_message     TEXT NULL;
        CREATE INDEX ix_downloads_hardware_id ON downloads (hardware_id COLLATE NOCASE);
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
