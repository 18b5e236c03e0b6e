/*
 * Stores and reads driver catalog entries in a SQLite table using Dapper. SaveAsync upserts a
 * batch inside one transaction, keyed on source name, hardware id ignoring case, and version, so
 * saving the same entry again refreshes its details instead of adding a row. GetByHardwareIdAsync
 * reads the entries for one hardware id, newest retrieval first, and ToEntry turns the stored text
 * back into dates and URIs. Each public method opens and disposes its own connection from the
 * injected factory.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

public sealed class DriverCatalogRepository : IDriverCatalogRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public DriverCatalogRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task SaveAsync(IReadOnlyList<CatalogEntry> entries, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty list returns without opening a connection or starting a transaction.
        if (entries.Count == 0)
        {
            return;
        }

        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // All upserts share this transaction, so if one fails or the call is cancelled, nothing
        // from the batch is committed. Disposing the transaction without a commit rolls it back.
        await using System.Data.Common.DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (CatalogEntry entry in entries)
        {
            // SQLite only accepts this conflict target if a unique index or constraint matches
            // these columns with the same NOCASE collation. approval_status is absent from the
            // update list, so an existing row keeps its stored approval status while its other
            // details are overwritten.
            const string Sql = """
                               INSERT INTO driver_catalog (manufacturer, model, hardware_id, version, vendor_version, release_date, source_name,
                                                           source_url, download_url, os, architecture, signer_name, approval_status, retrieved_at)
                               VALUES (@Manufacturer, @Model, @HardwareId, @Version, @VendorVersion, @ReleaseDate, @SourceName,
                                       @SourceUrl, @DownloadUrl, @Os, @Architecture, @SignerName, @ApprovalStatus, @RetrievedAt)
                               ON CONFLICT (source_name, hardware_id COLLATE NOCASE, version) DO UPDATE SET
                                   manufacturer = excluded.manufacturer,
                                   model = excluded.model,
                                   vendor_version = excluded.vendor_version,
                                   release_date = excluded.release_date,
                                   source_url = excluded.source_url,
                                   download_url = excluded.download_url,
                                   os = excluded.os,
                                   architecture = excluded.architecture,
                                   signer_name = excluded.signer_name,
                                   retrieved_at = excluded.retrieved_at;
                               """;
            // Dates are written as UTC round-trip text so that sorting retrieved_at as text
            // follows time order.
            string retrieved = entry.RetrievedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            var parameters = new
            {
                entry.Manufacturer,
                entry.Model,
                entry.HardwareId,
                entry.Version,
                entry.VendorVersion,
                ReleaseDate = entry.ReleaseDate?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                entry.SourceName,
                SourceUrl = entry.SourceUri?.AbsoluteUri,
                DownloadUrl = entry.DownloadUri?.AbsoluteUri,
                Os = entry.OperatingSystem,
                entry.Architecture,
                SignerName = entry.SignerName,
                ApprovalStatus = entry.ApprovalStatus,
                RetrievedAt = retrieved,
            };
            await connection
                .ExecuteAsync(new CommandDefinition(Sql, parameters, transaction, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        // Nothing from the loop becomes visible until this commit succeeds.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CatalogEntry>> GetByHardwareIdAsync(string hardwareId, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace ids throw before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(hardwareId);

        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Matching ignores case, in line with the conflict key in SaveAsync. One hardware id can
        // have rows from several sources and versions. The latest retrieval comes first, and id
        // breaks ties.
        const string Sql = """
                           SELECT id AS Id, source_name AS SourceName, manufacturer AS Manufacturer, model AS Model, hardware_id AS HardwareId,
                                  version AS Version, vendor_version AS VendorVersion, release_date AS ReleaseDate, source_url AS SourceUrl,
                                  download_url AS DownloadUrl, os AS Os, architecture AS Architecture, signer_name AS SignerName,
                                  approval_status AS ApprovalStatus, retrieved_at AS RetrievedAt
                           FROM driver_catalog
                           WHERE hardware_id = @hardwareId COLLATE NOCASE
                           ORDER BY retrieved_at DESC, id DESC;
                           """;
        IEnumerable<Row> rows = await connection
            .QueryAsync<Row>(new CommandDefinition(Sql, new { hardwareId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.Select(ToEntry).ToList();
    }

    /// <summary>
    /// Counts rows across all sources and hardware ids.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string Sql = "SELECT COUNT(*) FROM driver_catalog;";
        return await connection
            .ExecuteScalarAsync<int>(new CommandDefinition(Sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A malformed release or retrieval date throws here instead of falling back. A null, relative
    /// or unparsable URL becomes null.
    /// </summary>
    private static CatalogEntry ToEntry(Row row) => new()
    {
        Id = row.Id,
        SourceName = row.SourceName,
        Manufacturer = row.Manufacturer,
        Model = row.Model,
        HardwareId = row.HardwareId,
        Version = row.Version,
        VendorVersion = row.VendorVersion,
        ReleaseDate = row.ReleaseDate is null ? null : DateTimeOffset.Parse(row.ReleaseDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        SourceUri = Uri.TryCreate(row.SourceUrl, UriKind.Absolute, out Uri? source) ? source : null,
        DownloadUri = Uri.TryCreate(row.DownloadUrl, UriKind.Absolute, out Uri? download) ? download : null,
        OperatingSystem = row.Os,
        Architecture = row.Architecture,
        SignerName = row.SignerName,
        ApprovalStatus = row.ApprovalStatus,
        RetrievedAt = DateTimeOffset.Parse(row.RetrievedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// Flat mapping target whose property names match the column aliases in the select.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; init; }

        public string SourceName { get; init; } = "";

        public string Manufacturer { get; init; } = "";

        public string? Model { get; init; }

        public string HardwareId { get; init; } = "";

        public string Version { get; init; } = "";

        public string? VendorVersion { get; init; }

        public string? ReleaseDate { get; init; }

        public string? SourceUrl { get; init; }

        public string? DownloadUrl { get; init; }

        public string? Os { get; init; }

        public string? Architecture { get; init; }

        public string? SignerName { get; init; }

        public string ApprovalStatus { get; init; } = "";

        public string RetrievedAt { get; init; } = "";
    }
}
