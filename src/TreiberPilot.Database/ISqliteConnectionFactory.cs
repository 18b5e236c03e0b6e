using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database;

/// <summary>
/// Erzeugt <see cref="SqliteConnection"/>-Instanzen für die Datenbankdatei.
/// </summary>
public interface ISqliteConnectionFactory
{
    /// <summary>Pfad der Datenbankdatei.</summary>
    string DatabasePath { get; }

    /// <summary>
    /// Öffne eine neue Verbindung.
    /// </summary>
    Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Öffne eine Verbindung zu einer bestehenden Datenbank.
    /// </summary>
    Task<SqliteConnection> OpenExistingAsync(CancellationToken cancellationToken);
}
