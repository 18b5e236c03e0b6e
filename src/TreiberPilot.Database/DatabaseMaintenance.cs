/*
 * Checks a database for structural damage and foreign-key violations, and copies it to a
 * timestamped backup file through SQLite's online backup API. Each operation comes in two forms:
 * one opens its own connection to the existing file through the factory and delegates to the
 * other, which works on a connection the caller already holds, as the initializer does during
 * startup.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Database;

/// <summary>
/// Prüft und sichert die Datenbank. Online-Backups laufen über die native
/// SQLite-Backup-API.
/// </summary>
public sealed class DatabaseMaintenance : IDatabaseMaintenance
{
    private readonly ISqliteConnectionFactory _factory;
    private readonly ILogger<DatabaseMaintenance> _logger;

    public DatabaseMaintenance(ISqliteConnectionFactory factory, ILogger<DatabaseMaintenance> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> CheckIntegrityAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenExistingAsync(cancellationToken)
            .ConfigureAwait(false);
        return await CheckIntegrityAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<string>> CheckIntegrityAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var problems = new List<string>();
        var result = (await connection.QueryAsync<string>(new CommandDefinition(
            "PRAGMA integrity_check;", cancellationToken: cancellationToken)).ConfigureAwait(false))
            .ToList();

        // A healthy database yields exactly one row, "ok"; anything else, including no rows at
        // all, adds every returned row as a problem.
        if (result.Count != 1 || !string.Equals(result[0], "ok", StringComparison.OrdinalIgnoreCase))
        {
            problems.AddRange(result);
        }

        var fkProblems = (await connection.QueryAsync(new CommandDefinition(
            "PRAGMA foreign_key_check;", cancellationToken: cancellationToken)).ConfigureAwait(false))
            .ToList();
        // foreign_key_check returns one row per violating row, and only their count is reported,
        // so 3 rows give "3 Verletzung(en) der referenziellen Integrität."
        if (fkProblems.Count > 0)
        {
            problems.Add($"{fkProblems.Count} Verletzung(en) der referenziellen Integrität.");
        }

        return problems;
    }

    public async Task<string> CreateBackupAsync(string targetDirectory, string reason,
        CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenExistingAsync(cancellationToken)
            .ConfigureAwait(false);
        return await CreateBackupAsync(connection, targetDirectory, reason, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string> CreateBackupAsync(SqliteConnection source, string targetDirectory,
        string reason, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);
        Directory.CreateDirectory(targetDirectory);

        // Letters, digits and hyphens are kept and every other character becomes an underscore, so
        // "vor migration/3" turns into "vor_migration_3" and cannot add path separators.
        var safeReason = new string(reason.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        // A UTC timestamp with milliseconds, formatted under the invariant culture, keeps the
        // names sortable.
        var fileName = string.Create(CultureInfo.InvariantCulture,
            $"treiberpilot-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{safeReason}.db");
        var targetPath = Path.Combine(targetDirectory, fileName);

        // The native backup call is synchronous, so it runs on the thread pool; the token only
        // takes effect before the copy starts.
        await Task.Run(() =>
        {
            // Pooling is off so the target file is released when the connection is disposed
            // instead of being kept open by the pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = targetPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };
            using var target = new SqliteConnection(builder.ToString());
            target.Open();
            source.BackupDatabase(target);
        }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Datenbanksicherung erstellt: {Path} (Grund: {Reason})", targetPath, reason);
        return targetPath;
    }
}
