/*
 * Saves a driver inventory snapshot and reads installed drivers and driver packages back from
 * SQLite with Dapper. SaveAsync runs in one transaction. First it updates the signing details of
 * installed_drivers rows linked to known devices. Then, when the package list is available, it
 * upserts every package stamped with the inventory's creation time and deletes packages that do
 * not carry that stamp. The two read methods turn stored text back into enums, dates and GUIDs,
 * falling back to Unknown or null when the text does not parse.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

public sealed class DriverRepository : IDriverRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public DriverRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task SaveAsync(DriverInventory inventory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        // The snapshot's creation time, not the current clock, stamps the packages. The same
        // string is used for the cleanup comparison, so both must be formatted identically.
        string now = inventory.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using System.Data.Common.DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // OfType skips entries whose Driver is not an InstalledDriver, including null ones.
        foreach (InstalledDriver driver in inventory.Entries.Select(e => e.Driver).OfType<InstalledDriver>())
        {
            // Only existing rows change. If the instance id has no devices row, the subquery
            // yields null and matches nothing, and no row is ever inserted. Provider, version and
            // inf name are left untouched here.
            const string Update = """
                                  UPDATE installed_drivers
                                  SET signer_name = @SignerName, original_inf_name = @OriginalInfName, is_inbox = @IsInbox, signature_status = @Signature
                                  WHERE device_id = (SELECT id FROM devices WHERE device_instance_id = @DeviceId);
                                  """;
            // Booleans are stored as 0 or 1 and the signature status as its enum name, which
            // GetInstalledDriversAsync parses back.
            var parameters = new
            {
                driver.SignerName,
                driver.OriginalInfName,
                IsInbox = driver.IsInboxDriver ? 1 : 0,
                Signature = driver.SignatureStatus.ToString(),
                driver.DeviceId,
            };
            await connection.ExecuteAsync(new CommandDefinition(Update, parameters, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // When the package list could not be read, the stored packages stay as they are and are
        // not removed by the cleanup below.
        if (inventory.PackageResult.IsAvailable)
        {
            foreach (DriverPackage package in inventory.PackageResult.Packages)
            {
                // Packages are keyed by published name, so a package seen again is updated in
                // place and gets the new last_seen stamp.
                const string Upsert = """
                                      INSERT INTO driver_packages (published_name, original_name, provider, class_name, class_guid, version,
                                                                   driver_date, signer_name, is_extension, last_seen)
                                      VALUES (@PublishedName, @OriginalName, @Provider, @ClassName, @ClassGuid, @Version,
                                              @DriverDate, @SignerName, @IsExtension, @Now)
                                      ON CONFLICT (published_name) DO UPDATE SET
                                          original_name = excluded.original_name, provider = excluded.provider, class_name = excluded.class_name,
                                          class_guid = excluded.class_guid, version = excluded.version, driver_date = excluded.driver_date,
                                          signer_name = excluded.signer_name, is_extension = excluded.is_extension, last_seen = excluded.last_seen;
                                      """;
                // Class GUIDs are stored in hyphenated D format, and GetPackagesAsync reads them
                // back with Guid.TryParse.
                var parameters = new
                {
                    package.PublishedName,
                    package.OriginalName,
                    package.Provider,
                    package.ClassName,
                    ClassGuid = package.ClassGuid?.ToString("D"),
                    package.Version,
                    DriverDate = package.DriverDate?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    package.SignerName,
                    IsExtension = package.IsExtension ? 1 : 0,
                    Now = now,
                };
                await connection.ExecuteAsync(new CommandDefinition(Upsert, parameters, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }

            // Rows whose last_seen differs from this snapshot's stamp are deleted. For example, if
            // packages A and B were stored earlier and this snapshot lists only A, then A gets the
            // new stamp and B keeps its older one and is removed. An available but empty list
            // therefore deletes every package.
            const string Cleanup = "DELETE FROM driver_packages WHERE last_seen <> @Now;";
            await connection.ExecuteAsync(new CommandDefinition(Cleanup, new { Now = now }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // The driver updates, package upserts and cleanup become visible together, or not at all
        // if anything before this point throws.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<InstalledDriver>> GetInstalledDriversAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The inner join drops installed_drivers rows whose device row is missing. Results are
        // ordered by device instance id.
        const string Sql = """
                           SELECT i.id AS Id, d.device_instance_id AS DeviceId, i.provider AS Provider, i.version AS Version,
                                  i.driver_date AS DriverDate, i.inf_name AS InfName, i.signature_status AS SignatureStatus,
                                  i.install_date AS InstallDate, i.original_inf_name AS OriginalInfName, i.signer_name AS SignerName,
                                  i.is_inbox AS IsInbox
                           FROM installed_drivers i
                           JOIN devices d ON d.id = i.device_id
                           ORDER BY d.device_instance_id;
                           """;
        IEnumerable<DriverRow> rows = await connection.QueryAsync<DriverRow>(new CommandDefinition(Sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // An unparsable signature status falls back to Unknown and unparsable dates to null, so
        // one bad stored value does not stop the read.
        return rows.Select(r => new InstalledDriver
        {
            Id = r.Id,
            DeviceId = r.DeviceId,
            Provider = r.Provider,
            Version = r.Version,
            DriverDate = ParseDate(r.DriverDate),
            InfName = r.InfName,
            SignatureStatus = Enum.TryParse(r.SignatureStatus, out SignatureStatus status) ? status : SignatureStatus.Unknown,
            InstallDate = ParseDate(r.InstallDate),
            OriginalInfName = r.OriginalInfName,
            SignerName = r.SignerName,
            IsInboxDriver = r.IsInbox != 0,
        }).ToList();
    }

    public async Task<IReadOnlyList<DriverPackage>> GetPackagesAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string Sql = """
                           SELECT published_name AS PublishedName, original_name AS OriginalName, provider AS Provider, class_name AS ClassName,
                                  class_guid AS ClassGuid, version AS Version, driver_date AS DriverDate, signer_name AS SignerName,
                                  is_extension AS IsExtension
                           FROM driver_packages
                           ORDER BY published_name;
                           """;
        IEnumerable<PackageRow> rows = await connection.QueryAsync<PackageRow>(new CommandDefinition(Sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A null or unparsable class GUID becomes null, and any nonzero is_extension value reads
        // as true.
        return rows.Select(r => new DriverPackage
        {
            PublishedName = r.PublishedName,
            OriginalName = r.OriginalName,
            Provider = r.Provider,
            ClassName = r.ClassName,
            ClassGuid = Guid.TryParse(r.ClassGuid, out Guid guid) ? guid : null,
            Version = r.Version,
            DriverDate = ParseDate(r.DriverDate),
            SignerName = r.SignerName,
            IsExtension = r.IsExtension != 0,
        }).ToList();
    }

    /// <summary>
    /// Null or malformed text yields null instead of throwing. RoundtripKind keeps the offset that
    /// the O format wrote.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed) ? parsed : null;

    /// <summary>
    /// SQLite integers come back as 64-bit values, so Id and IsInbox are long. Any nonzero IsInbox
    /// counts as an inbox driver.
    /// </summary>
    private sealed class DriverRow
    {
        public long Id { get; set; }

        public string DeviceId { get; set; } = "";

        public string? Provider { get; set; }

        public string? Version { get; set; }

        public string? DriverDate { get; set; }

        public string? InfName { get; set; }

        public string? SignatureStatus { get; set; }

        public string? InstallDate { get; set; }

        public string? OriginalInfName { get; set; }

        public string? SignerName { get; set; }

        public long IsInbox { get; set; }
    }

    /// <summary>
    /// Mapping target for the package select, with names matching its column aliases. IsExtension
    /// is a long for the same reason as IsInbox.
    /// </summary>
    private sealed class PackageRow
    {
        public string PublishedName { get; set; } = "";

        public string? OriginalName { get; set; }

        public string? Provider { get; set; }

        public string? ClassName { get; set; }

        public string? ClassGuid { get; set; }

        public string? Version { get; set; }

        public string? DriverDate { get; set; }

        public string? SignerName { get; set; }

        public long IsExtension { get; set; }
    }
}
