/*
 * Writes download records to the SQLite downloads table and reads the most recent ones back, using
 * Dapper on a fresh connection per call. Timestamps are stored as UTC round-trip text, and the
 * verification result is stored as JSON. Reading back parses strictly, so a malformed URL,
 * timestamp or JSON value in a row makes GetRecentAsync throw.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

/// <summary>Dapper-Repository für heruntergeladene Pakete.</summary>
public sealed class DownloadRepository : IDownloadRepository
{
    private readonly ISqliteConnectionFactory _factory;

    /// <summary>Erstellt das Repository.</summary>
    public DownloadRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task SaveAsync(DownloadRecord record, CancellationToken cancellationToken)
    {
        // A null record throws before a connection is opened.
        ArgumentNullException.ThrowIfNull(record);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Each call inserts a new row and never updates one. The same Bytes value fills both
        // downloaded_bytes and total_bytes, and FinishedAt fills both updated_at and completed_at;
        // StartedAt goes to created_at. A null Verification is stored as NULL rather than as the
        // JSON text null.
        await connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO downloads (source_url, package_path, status, downloaded_bytes, total_bytes, sha256, created_at, updated_at,
                                   completed_at, source_name, version, hardware_id, verification_json, error_message)
            VALUES (@SourceUrl, @PackagePath, @Status, @Bytes, @Bytes, @Sha256, @StartedAt, @FinishedAt,
                    @FinishedAt, @SourceName, @Version, @HardwareId, @Verification, @ErrorMessage);
            """, new
        {
            SourceUrl = record.SourceUri.ToString(),
            record.PackagePath,
            record.Status,
            record.Bytes,
            record.Sha256,
            StartedAt = Format(record.StartedAt),
            FinishedAt = Format(record.FinishedAt),
            record.SourceName,
            record.Version,
            record.HardwareId,
            Verification = record.Verification is null ? null : JsonSerializer.Serialize(record.Verification),
            record.ErrorMessage
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DownloadRecord>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest rows come first by id. Rows without a source_name are skipped, and at most count
        // rows are returned; a count of zero returns none, and SQLite treats a negative LIMIT as
        // no limit.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition("""
            SELECT source_name AS SourceName, version AS Version, hardware_id AS HardwareId, source_url AS SourceUrl,
                   package_path AS PackagePath, downloaded_bytes AS Bytes, sha256 AS Sha256, status AS Status,
                   verification_json AS VerificationJson, error_message AS ErrorMessage, created_at AS CreatedAt, updated_at AS UpdatedAt
            FROM downloads WHERE source_name IS NOT NULL ORDER BY id DESC LIMIT @Count;
            """, new { Count = count }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Null version and hardware id become empty strings. The constructor for Uri and
        // DateTimeOffset.Parse both throw on malformed stored text, which fails the whole call.
        return rows.Select(r => new DownloadRecord(
            r.SourceName,
            r.Version ?? "",
            r.HardwareId ?? "",
            new Uri(r.SourceUrl),
            r.PackagePath,
            r.Bytes,
            r.Sha256,
            r.Status,
            r.VerificationJson is null ? null : JsonSerializer.Deserialize<PackageVerification>(r.VerificationJson),
            r.ErrorMessage,
            DateTimeOffset.Parse(r.CreatedAt, CultureInfo.InvariantCulture),
            DateTimeOffset.Parse(r.UpdatedAt, CultureInfo.InvariantCulture))).ToList();
    }

    /// <summary>
    /// Converts to UTC first, so the stored text always ends in +00:00 and parses back to the same
    /// instant.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dapper fills this by the aliases in GetRecentAsync; only the columns read back are listed
    /// here, not completed_at or total_bytes.
    /// </summary>
    private sealed class Row
    {
        public string SourceName { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        public string? Version { get; set; }
        public string? HardwareId { get; set; }
        public string? PackagePath { get; set; }
        public long Bytes { get; set; }
        public string? Sha256 { get; set; }
        public string Status { get; set; } = "";
        public string? VerificationJson { get; set; }
        public string? ErrorMessage { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
