/*
 * Stores and reads installation history rows in the SQLite update_history table through Dapper.
 * SaveAsync writes one record, turning its date into a UTC round-trip string and both enums into
 * their names. GetRecentAsync reads rows into the private Row class and rebuilds records, parsing
 * those strings again. Each call opens its own connection from the injected factory and disposes
 * it before returning, so the two methods share only the database.
 */
using System.Globalization;
using Dapper;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Database.Repositories;

/// <summary>Sqlite-Implementierung der Installationshistorie (<see cref="IInstallationHistoryRepository" />).</summary>
public sealed class InstallationHistoryRepository : IInstallationHistoryRepository
{
    /// <summary>
    /// Supplies a freshly opened connection for every call; the repository keeps no connection of
    /// its own.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    public InstallationHistoryRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Inserts one record as a single row. Date is converted to UTC and written with the "O"
    /// format, so every stored value has the same layout and a zero offset. Outcome and Restart are
    /// stored as enum names, which GetRecentAsync parses back by name.
    /// </summary>
    public async Task SaveAsync(InstallationRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // device_id comes from a subquery that matches the instance id in devices without regard
        // to case and takes at most one row. When no device matches, the subquery yields NULL, so
        // a record can still be saved for a device that is not in devices. OfferedVersion goes
        // into the new_version column.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO update_history (device_id, device_instance_id, old_version, new_version, update_date, result, log_path,
                            device_name, source_name, hardware_id, installed_version, restart, exit_code, message,
                            package_sha256, backup_path, backup_message, restore_point_message)
            VALUES ((SELECT id FROM devices WHERE device_instance_id = @DeviceInstanceId COLLATE NOCASE LIMIT 1),
                    @DeviceInstanceId, @OldVersion, @OfferedVersion, @Date, @Outcome, @LogPath,
                    @DeviceName, @SourceName, @HardwareId, @InstalledVersion, @Restart, @ExitCode, @Message,
                    @PackageSha256, @BackupPath, @BackupMessage, @RestorePointMessage);
            """,
            new
            {
                record.DeviceInstanceId,
                record.OldVersion,
                record.OfferedVersion,
                Date = record.Date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                Outcome = record.Outcome.ToString(),
                record.LogPath,
                record.DeviceName,
                record.SourceName,
                record.HardwareId,
                record.InstalledVersion,
                Restart = record.Restart.ToString(),
                record.ExitCode,
                record.Message,
                record.PackageSha256,
                record.BackupPath,
                record.BackupMessage,
                record.RestorePointMessage
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most count rows, newest insert first, because the order uses the row id and not
    /// update_date. Rows whose source_name is NULL are left out. The SQL aliases each column to the
    /// matching Row property name so that Dapper can fill Row by name.
    /// </summary>
    public async Task<IReadOnlyList<InstallationRecord>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT device_instance_id AS DeviceInstanceId, device_name AS DeviceName, source_name AS SourceName, hardware_id AS HardwareId,
                   old_version AS OldVersion, new_version AS OfferedVersion, installed_version AS InstalledVersion, result AS Outcome,
                   restart AS Restart, exit_code AS ExitCode, message AS Message, package_sha256 AS PackageSha256, backup_path AS BackupPath,
                   backup_message AS BackupMessage, restore_point_message AS RestorePointMessage, log_path AS LogPath, update_date AS Date
            FROM update_history WHERE source_name IS NOT NULL ORDER BY id DESC LIMIT @Count;
            """,
            new { Count = count },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        // NULL text columns become "". An unknown or NULL result maps to Failed and an unknown
        // restart value to NotRequired. ExitCode is read as a 64-bit integer and cast to int.
        return rows.Select(r => new InstallationRecord(
            r.DeviceInstanceId ?? "",
            r.DeviceName ?? "",
            r.SourceName,
            r.HardwareId ?? "",
            r.OldVersion,
            r.OfferedVersion,
            r.InstalledVersion,
            Enum.TryParse<OperationOutcome>(r.Outcome, out var o) ? o : OperationOutcome.Failed,
            Enum.TryParse<RestartRequirement>(r.Restart, out var rs) ? rs : RestartRequirement.NotRequired,
            r.ExitCode is { } ec ? (int)ec : null,
            r.Message ?? "",
            r.PackageSha256,
            r.BackupPath,
            r.BackupMessage,
            r.RestorePointMessage,
            r.LogPath,
            DateTimeOffset.Parse(r.Date, CultureInfo.InvariantCulture))).ToList();
    }

    /// <summary>
    /// Holds one query row in column form. Its nullable properties mirror columns that may hold
    /// NULL, and GetRecentAsync supplies the defaults for them.
    /// </summary>
    private sealed class Row
    {
        public string? DeviceInstanceId { get; set; }
        public string? DeviceName { get; set; }
        /// <summary>
        /// Never NULL here, because the query skips rows with a NULL source_name.
        /// </summary>
        public string SourceName { get; set; } = "";
        public string? HardwareId { get; set; }
        public string? OldVersion { get; set; }
        public string? OfferedVersion { get; set; }
        public string? InstalledVersion { get; set; }
        public string Outcome { get; set; } = "";
        public string? Restart { get; set; }
        public long? ExitCode { get; set; }
        public string? Message { get; set; }
        public string? PackageSha256 { get; set; }
        public string? BackupPath { get; set; }
        public string? BackupMessage { get; set; }
        public string? RestorePointMessage { get; set; }
        public string? LogPath { get; set; }
        /// <summary>
        /// Written by SaveAsync in round-trip format with a +00:00 offset, which
        /// DateTimeOffset.Parse reads back with that offset.
        /// </summary>
        public string Date { get; set; } = "";
    }
}
