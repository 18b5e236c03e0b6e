using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Eine einzelne, versionierte Schemamigration.
/// </summary>
public interface IMigration
{
    /// <summary>Fortlaufende Versionsnummer ab 1.</summary>
    int Version { get; }

    /// <summary>Sprechender Name, nur für Logs und schema_migrations.</summary>
    string Name { get; }

    /// <summary>
    /// Führe die Migration in der übergebenen Transaktion aus. Wird sie
    /// erfolgreich beendet, ohne zu werfen, gilt sie als angewendet.
    /// </summary>
    void Up(SqliteConnection connection, SqliteTransaction transaction);
}
