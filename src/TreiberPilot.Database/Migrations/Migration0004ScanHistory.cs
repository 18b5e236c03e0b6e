using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Scan History: per-scan outcome counters (current/missing/unknown/verification/
/// incompatible) and a human message, so a scan can be recorded without losing the
/// health breakdown.
/// </summary>
public sealed class Migration0004ScanHistory : IMigration
{
    public int Version => 4;

    public string Name => "ScanHistory";

    /// <summary>
    /// Scans recorded before this migration get 0 in every new counter, which reads the same as a
    /// scan that really found none. Their message stays NULL.
    /// </summary>
    private const string Sql = """
        ALTER TABLE scan_history ADD COLUMN current_found      INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE scan_history ADD COLUMN missing_found      INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE scan_history ADD COLUMN unknown_found      INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE scan_history ADD COLUMN verification_found INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE scan_history ADD COLUMN incompatible_found INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE scan_history ADD COLUMN message            TEXT    NULL;
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}
