/*
 * Records driver backups in the SQLite driver_backups table and lists the most recent ones, using
 * Dapper on a fresh connection per call. The backup date is stored as UTC round-trip text and
 * parsed back strictly. Nullable numeric columns default to zero when read.
 */
using System.Data;
using System.Globalization;
using Dapper;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

/// <summary>Dapper-Repository für Datensicherungen installierter Treiber.</summary>
public sealed class DriverBackupRepository : IDriverBackupRepository
{
    private readonly ISqliteConnectionFactory _factory;

    /// <summary>Erstellt das Repository.</summary>
    public DriverBackupRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task SaveAsync(DriverBackupRecord record, CancellationToken cancellationToken)
    {
        // A null record throws before a connection is opened.
        ArgumentNullException.ThrowIfNull(record);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Each backup is inserted as a new row. PublishedInfName is stored in the inf_name column
        // and read back under the same alias, and the backup date is converted to UTC before being
        // formatted.
        await connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO driver_backups (device_instance_id, backup_path, driver_version, backup_date, backup_type, sha256, verification_status,
                                        device_name, inf_name, provider, file_count, bytes, message)
            VALUES (@DeviceInstanceId, @BackupPath, @DriverVersion, @BackupDate, @BackupType, @Sha256, @VerificationStatus,
                    @DeviceName, @PublishedInfName, @Provider, @FileCount, @Bytes, @Message);
            """, new
        {
            record.DeviceInstanceId,
            record.BackupPath,
            record.DriverVersion,
            BackupDate = record.BackupDate.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            record.BackupType,
            record.Sha256,
            record.VerificationStatus,
            record.DeviceName,
            record.PublishedInfName,
            record.Provider,
            record.FileCount,
            record.Bytes,
            record.Message
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DriverBackupRecord>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest rows come first by id, and at most count rows are returned; rows with a null
        // device_name are skipped, so DeviceName in Row is always filled.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition("""
            SELECT device_instance_id AS DeviceInstanceId, device_name AS DeviceName, backup_path AS BackupPath, inf_name AS PublishedInfName,
                   provider AS Provider, driver_version AS DriverVersion, backup_date AS BackupDate, backup_type AS BackupType, sha256 AS Sha256,
                   verification_status AS VerificationStatus, file_count AS FileCount, bytes AS Bytes, message AS Message
            FROM driver_backups WHERE device_name IS NOT NULL ORDER BY id DESC LIMIT @Count;
            """, new { Count = count }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A NULL file_count or bytes column becomes 0, and file_count is narrowed from long to
        // int. DateTimeOffset.Parse throws on a malformed backup_date, which fails the whole list.
        return rows.Select(r => new DriverBackupRecord(
            r.DeviceInstanceId, r.DeviceName, r.BackupPath, r.PublishedInfName, r.Provider, r.DriverVersion,
            DateTimeOffset.Parse(r.BackupDate, CultureInfo.InvariantCulture), r.BackupType, r.Sha256, r.VerificationStatus,
            (int)(r.FileCount ?? 0), r.Bytes ?? 0, r.Message)).ToList();
    }

    /// <summary>
    /// Dapper fills this by the aliases in GetRecentAsync; FileCount and Bytes are long? so that
    /// NULL columns map without error.
    /// </summary>
    private sealed class Row
    {
        public string? DeviceInstanceId { get; set; }
        public string DeviceName { get; set; } = "";
        public string BackupPath { get; set; } = "";
        public string? PublishedInfName { get; set; }
        public string? Provider { get; set; }
        public string? DriverVersion { get; set; }
        public string BackupDate { get; set; } = "";
        public string BackupType { get; set; } = "";
        public string? Sha256 { get; set; }
        public string VerificationStatus { get; set; } = "";
        public long? FileCount { get; set; }
        public long? Bytes { get; set; }
        public string? Message { get; set; }
    }
}
