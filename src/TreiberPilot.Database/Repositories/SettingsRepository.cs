/*
 * Keeps string settings as key-value rows in the SQLite settings table. It offers a read of all
 * pairs, a read of a single key, and a batched upsert. Each call opens and disposes its own
 * connection from the factory.
 */
using System.Globalization;
using Dapper;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Database.Repositories;

/// <summary>Sqlite-Implementierung des Key-Value-Speichers (<see cref="ISettingsRepository" />).</summary>
public sealed class SettingsRepository : ISettingsRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public SettingsRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string query = "SELECT setting_key, setting_value FROM settings;";
        // Dapper fills the value tuple by column position, so setting_key must stay first and
        // setting_value second.
        var rows = await connection.QueryAsync<(string Key, string Value)>(new CommandDefinition(query, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Keys are compared ordinally, so keys that differ only in case stay distinct.
        return rows.ToDictionary(r => r.Key, r => r.Value, StringComparer.Ordinal);
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string query = "SELECT setting_value FROM settings WHERE setting_key = @Key;";
        // Yields null when no row has this key.
        return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(query, new { Key = key }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task SetManyAsync(IReadOnlyDictionary<string, string?> values, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every key is checked before any connection opens, so a single blank key leaves all
        // settings unchanged.
        if (values.Keys.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Leere Einstellungsschlüssel sind nicht zulässig.", nameof(values));
        }

        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // All upserts share this transaction. If any statement fails or is cancelled before
        // CommitAsync, disposing the uncommitted transaction discards the earlier writes of the
        // batch.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The timestamp is taken once, so every key in this batch gets the same updated_at.
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        foreach (var (key, value) in values)
        {
            // An existing key has its value and timestamp replaced, and a null value is written as
            // NULL.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO settings (setting_key, setting_value, updated_at)
                VALUES (@Key, @Value, @Now)
                ON CONFLICT (setting_key) DO UPDATE SET setting_value = excluded.setting_value, updated_at = excluded.updated_at;
                """,
                new { Key = key, Value = value, Now = now },
                transaction: transaction,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
