/*
 * Opens connections to the single database file named by IAppPaths, all with the same settings and
 * differing only in whether a missing file may be created.
 */
using Microsoft.Data.Sqlite;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Database;

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    public SqliteConnectionFactory(IAppPaths paths)
    {
        DatabasePath = paths.DatabaseFile;
    }

    public string DatabasePath { get; }

    public Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken) =>
        OpenCoreAsync(SqliteOpenMode.ReadWriteCreate, cancellationToken);

    public Task<SqliteConnection> OpenExistingAsync(CancellationToken cancellationToken) =>
        OpenCoreAsync(SqliteOpenMode.ReadWrite, cancellationToken);

    private async Task<SqliteConnection> OpenCoreAsync(SqliteOpenMode mode, CancellationToken cancellationToken)
    {
        // Foreign-key enforcement is a per-connection setting in SQLite, so it is switched on here
        // for every connection; DefaultTimeout is 30 seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = mode,
            ForeignKeys = true,
            Cache = SqliteCacheMode.Private,
            DefaultTimeout = 30,
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A connection that failed to open is disposed before rethrowing, since the caller
            // never receives it.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
