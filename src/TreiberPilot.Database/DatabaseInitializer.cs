/*
 * Prepares the database at startup: opens or creates the file, rejects a damaged existing file,
 * records its schema version, switches to WAL journaling, backs up before a pending upgrade and
 * runs the migrations. Damage found by the integrity check and SQLite corruption errors both end
 * in DatabaseCorruptedException. The result reports the path, whether the file counted as new, the
 * versions before and after, and any backup path.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Database.Migrations;

namespace TreiberPilot.Database;

/// <summary>
/// Legt die Datenbank beim ersten Start an, prüft sie auf Beschädigung und
/// bringt sie auf den aktuellen Schemastand.
/// </summary>
public sealed class DatabaseInitializer : IDatabaseInitializer
{
    /// <summary>
    /// SQLite result codes that the catch block below maps to DatabaseCorruptedException; any other
    /// SqliteException propagates unchanged.
    /// </summary>
    private const int SqliteCorrupt = 11;
    private const int SqliteNotADatabase = 26;

    private readonly ISqliteConnectionFactory _factory;
    private readonly IAppPaths _paths;
    private readonly MigrationRunner _runner;
    private readonly DatabaseMaintenance _maintenance;
    private readonly ILogger<DatabaseInitializer> _logger;

    public DatabaseInitializer(
        ISqliteConnectionFactory factory,
        IAppPaths paths,
        MigrationRunner runner,
        DatabaseMaintenance maintenance,
        ILogger<DatabaseInitializer> logger)
    {
        _factory = factory;
        _paths = paths;
        _runner = runner;
        _maintenance = maintenance;
        _logger = logger;
    }

    public async Task<DatabaseInitializationResult> InitializeAsync(CancellationToken cancellationToken)
    {
        var path = _factory.DatabasePath;
        // SQLite does not create missing folders, so the parent directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // A zero-length file counts as new: it is opened in create mode and skips both the
        // integrity check and the pre-migration backup.
        var existed = File.Exists(path) && new FileInfo(path).Length > 0;
        _logger.LogInformation("Initialisiere Datenbank {Path} (vorhanden: {Existed}).", path, existed);

        // One connection serves every step below and is disposed when the method returns.
        await using var connection = existed
            ? await _factory.OpenExistingAsync(cancellationToken).ConfigureAwait(false)
            : await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);

        int previousVersion;
        try
        {
            // Erst die Integrität prüfen, dann Migrationen anwenden.
            if (existed)
            {
                var problems = await DatabaseMaintenance.CheckIntegrityAsync(connection, cancellationToken)
                    .ConfigureAwait(false);
                if (problems.Count > 0)
                {
                    _logger.LogError("Datenbank beschädigt: {Problems}", string.Join("; ", problems));
                    throw new DatabaseCorruptedException(path, problems);
                }
            }

            previousVersion = await MigrationRunner.GetCurrentVersionAsync(connection, cancellationToken)
                .ConfigureAwait(false);

            // WAL-Modus: bessere Nebenläufigkeit, robuster gegen Stromausfälle.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA journal_mode=WAL;", cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is SqliteCorrupt or SqliteNotADatabase)
        {
            // Reading a non-empty file that is not a database fails here; it is reported like a
            // failed integrity check, with the SQLite message as the only problem.
            _logger.LogError(ex, "Datenbankdatei ist beschädigt oder keine SQLite-Datenbank.");
            throw new DatabaseCorruptedException(path, [ex.Message], ex);
        }

        // Vor einer Migration eine Sicherung anlegen.
        string? backupPath = null;
        // Example: previousVersion 3 with LatestVersion 5 gives a backup tagged vor-migration-v3,
        // while version 5 of 5, version 0 or a new file leave backupPath null.
        if (existed && previousVersion > 0 && previousVersion < _runner.LatestVersion)
        {
            backupPath = await _maintenance
                .CreateBackupAsync(connection, _paths.DatabaseBackupsDirectory,
                    $"vor-migration-v{previousVersion}", cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs after the backup, so the copy holds the pre-migration state.
        var currentVersion = await _runner.MigrateAsync(connection, backupPath, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation("Datenbank bereit, Schemaversion {Version}.", currentVersion);

        // CreatedNew is also true when an empty file was already present.
        return new DatabaseInitializationResult(path, CreatedNew: !existed,
            previousVersion, currentVersion, backupPath);
    }
}
