/*
 * Applies versioned schema migrations to a SQLite database and records each applied version in a
 * schema_migrations table. The constructor sorts the migrations by version and accepts only sets
 * numbered exactly 1 to n. MigrateAsync reads the current version through GetCurrentVersionAsync,
 * which also creates the bookkeeping table when it is missing. It then refuses databases newer
 * than the highest known version, and otherwise runs each pending migration in its own transaction
 * together with its schema_migrations row.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Exceptions;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Wendet Migrationen sequenziell, idempotent und jeweils in einer eigenen
/// Transaktion an. Die angewendeten Versionen stehen in
/// <c>schema_migrations</c>; bereits angewendete Migrationen werden nie
/// wiederholt. Bei Fehlern wird die aktuelle Migration zurückgerollt und eine
/// <see cref="DatabaseMigrationException"/> geworfen - alle früher erfolgreich
/// angewendeten Migrationen bleiben gültig.
/// </summary>
public sealed class MigrationRunner
{
    /// <summary>
    /// Kept sorted ascending by version, so LatestVersion can take the last element and
    /// MigrateAsync applies migrations in order.
    /// </summary>
    private readonly IReadOnlyList<IMigration> _migrations;
    private readonly ILogger<MigrationRunner> _logger;

    public MigrationRunner(
        IReadOnlyList<IMigration> migrations,
        ILogger<MigrationRunner> logger)
    {
        ArgumentNullException.ThrowIfNull(migrations);

        var ordered = migrations.OrderBy(m => m.Version).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            // After sorting, index i must hold version i + 1. For example, {2, 1, 3} passes, {1,
            // 3} fails at index 1 because 3 is not 2, and duplicates {1, 1} also fail at index 1.
            // An empty list passes, and LatestVersion is then 0.
            if (ordered[i].Version != i + 1)
            {
                throw new ArgumentException(
                    "Migrationsversionen müssen lückenlos bei 1 beginnen.",
                    nameof(migrations));
            }
        }

        _migrations = ordered;
        _logger = logger;
    }

    /// <summary>Höchste in dieser App-Version bekannte Schemaversion.</summary>
    public int LatestVersion => _migrations.Count == 0 ? 0 : _migrations[^1].Version;

    /// <summary>
    /// Lese die aktuell in der Datenbank angewendete Schemaversion aus
    /// <c>schema_migrations</c>. Existiert die Tabelle nicht, wird sie
    /// angelegt und 0 zurückgegeben.
    /// </summary>
    public static async Task<int> GetCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // IF NOT EXISTS makes repeated calls harmless. On a fresh database the MAX below is NULL
        // over the empty table, and COALESCE turns it into 0.
        await connection.ExecuteAsync(new CommandDefinition(
                "CREATE TABLE IF NOT EXISTS schema_migrations (\n" +
                "    version    INTEGER PRIMARY KEY,\n" +
                "    name       TEXT NOT NULL,\n" +
                "    applied_at TEXT NOT NULL\n" +
                ");",
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return await connection.ExecuteScalarAsync<int>(
                new CommandDefinition("SELECT COALESCE(MAX(version), 0) FROM schema_migrations;", cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Wendet alle ausstehenden Migrationen an. <paramref name="backupPath"/> wird in
    /// der ggf. geworfenen <see cref="DatabaseMigrationException"/> gesetzt.
    /// </summary>
    public async Task<int> MigrateAsync(
        SqliteConnection connection,
        string backupPath,
        CancellationToken cancellationToken)
    {
        var current = await GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);

        // A database at version 5 opened by code that knows only up to 3 is rejected here, before
        // any statement changes it.
        if (current > LatestVersion)
        {
            throw new TreiberPilotException(
                $"Die Datenbank hat Schemaversion {current}, diese Programmversion kennt nur bis {LatestVersion}. " +
                "Sie stammt vermutlich von einer neueren TreiberPilot-Version und wird nicht verändert.");
        }

        // With current 2 and migrations 1 to 4, only 3 and then 4 run, in ascending order.
        foreach (var migration in _migrations.Where(m => m.Version > current))
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var transaction = connection.BeginTransaction();
            try
            {
                migration.Up(connection, transaction);

                // The version row is written in the same transaction as the migration's changes,
                // so both commit or roll back together. The timestamp is UTC in round-trip ISO
                // 8601 form.
                await connection.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO schema_migrations (version, name, applied_at) VALUES (@Version, @Name, @AppliedAt);",
                        new
                        {
                            Version = migration.Version,
                            Name = migration.Name,
                            AppliedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                        },
                        transaction,
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                transaction.Commit();
                // Updated only after a successful commit, so the return value is the last
                // committed version.
                current = migration.Version;
                _logger.LogInformation(
                    "Migration {Version} ({Name}) angewendet.",
                    migration.Version, migration.Name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception filter keeps OperationCanceledException out of this block, so
                // cancellation is rethrown as is instead of being wrapped.
                transaction.Rollback();
                _logger.LogError(
                    ex,
                    "Migration {Version} ({Name}) fehlgeschlagen, zurückgerollt.",
                    migration.Version, migration.Name);
                throw new DatabaseMigrationException(migration.Version, migration.Name, backupPath, ex);
            }
        }

        // This is the starting version when nothing was pending.
        return current;
    }
}
