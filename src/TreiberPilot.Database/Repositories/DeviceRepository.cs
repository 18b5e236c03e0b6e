/*
 * Persists hardware scan snapshots in SQLite through Dapper and reads the stored device list back.
 * SaveSnapshotAsync does all its work in one transaction. It first loads the stored device and
 * driver state and asks DeviceChangeDetector for the differences from the new scan. It then
 * upserts each device with its driver row, marks devices missing from the scan as not present, and
 * writes the detected changes to device_history before committing. GetAllAsync joins devices with
 * their driver rows and maps them back through ToDevice, whose helpers fall back to defaults
 * instead of throwing on unreadable stored values.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Database.Repositories;

/// <summary>Dapper-Repository für erkannte Geräte, installierte Treiber und ihre Historie.</summary>
public sealed partial class DeviceRepository : IDeviceRepository
{
    /// <summary>
    /// The factory is the only shared state; every public method opens its own connection from it
    /// and disposes that connection before returning.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    /// <summary>Erstellt das Repository.</summary>
    public DeviceRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task SaveSnapshotAsync(IReadOnlyList<HardwareDevice> devices, DateTimeOffset detectedAt, CancellationToken cancellationToken)
    {
        // A null list throws before any connection is opened; an empty list is allowed and still
        // marks every previously stored device as not present.
        ArgumentNullException.ThrowIfNull(devices);
        // Formatted once so every row written in this snapshot carries the same UTC round-trip
        // text, ending in +00:00, which ParseDate can read back.
        var detected = detectedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // All writes below share this transaction, and it is committed only at the end, so an
        // exception or cancellation part-way through leaves no partial snapshot committed.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The previous state must be read before any upsert, otherwise the comparison would see
        // the new values; the LEFT JOIN gives null driver fields for devices without a driver row,
        // and unparseable status text becomes DeviceStatus.Unknown.
        var previous = (await connection.QueryAsync<StateRow>(new CommandDefinition("""
            SELECT d.device_instance_id AS InstanceId, d.device_name AS Name, d.status AS Status, d.error_code AS ErrorCode,
                   i.version AS DriverVersion, i.inf_name AS InfName
            FROM devices d LEFT JOIN installed_drivers i ON i.device_id = d.id;
            """, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false))
            .Select(r => new DeviceSnapshotState(r.InstanceId, r.Name,
                Enum.TryParse<DeviceStatus>(r.Status, out var status) ? status : DeviceStatus.Unknown,
                r.ErrorCode.HasValue ? (int?)r.ErrorCode : null, r.DriverVersion, r.InfName)).ToList();
        // Changes are computed here but written only after all upserts, so their device_id
        // subquery can find rows that this snapshot inserts.
        var changes = DeviceChangeDetector.Compare(previous, devices, detectedAt);

        foreach (var device in devices)
        {
            // Cancellation is checked once per device; if it throws here, nothing from this
            // snapshot is committed.
            cancellationToken.ThrowIfCancellationRequested();
            // A blank Id aborts the whole snapshot, including devices already upserted earlier in
            // this loop, because the transaction is never committed.
            if (string.IsNullOrWhiteSpace(device.Id)) throw new ArgumentException("Geräte ohne Kennung können nicht gespeichert werden.", nameof(devices));
            // Upsert keyed on device_instance_id: an existing row is overwritten in place and
            // keeps its id, and RETURNING yields that id on both the insert and the update path.
            // The id lists are stored as JSON arrays for ReadList, the class GUID uses the
            // hyphenated "D" form or stays null, and the status is stored as its enum name so
            // Enum.TryParse can read it back.
            var deviceId = await connection.ExecuteScalarAsync<long>(new CommandDefinition("""
                INSERT INTO devices (device_name, manufacturer, hardware_id, hardware_ids_json, compatible_ids_json, device_class,
                                     class_guid, device_instance_id, status, error_code, service, location_info, last_detected)
                VALUES (@Name, @Manufacturer, @HardwareId, @HardwareIds, @CompatibleIds, @DeviceClass,
                        @ClassGuid, @InstanceId, @Status, @ErrorCode, @Service, @LocationInfo, @Detected)
                ON CONFLICT (device_instance_id) DO UPDATE SET
                    device_name = excluded.device_name, manufacturer = excluded.manufacturer,
                    hardware_id = excluded.hardware_id, hardware_ids_json = excluded.hardware_ids_json,
                    compatible_ids_json = excluded.compatible_ids_json, device_class = excluded.device_class,
                    class_guid = excluded.class_guid, status = excluded.status, error_code = excluded.error_code,
                    service = excluded.service, location_info = excluded.location_info, last_detected = excluded.last_detected
                RETURNING id;
                """, new
            {
                Name = device.DeviceName,
                device.Manufacturer,
                device.HardwareId,
                HardwareIds = JsonSerializer.Serialize(device.HardwareIds),
                CompatibleIds = JsonSerializer.Serialize(device.CompatibleIds),
                device.DeviceClass,
                ClassGuid = device.ClassGuid?.ToString("D"),
                InstanceId = device.Id,
                Status = device.Status.ToString(),
                device.ErrorCode,
                device.Service,
                device.LocationInfo,
                Detected = detected
            }, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // At least one of driver version, INF name or provider must be non-blank for a driver
            // row to be written.
            if (HasDriverInformation(device))
            {
                // One driver row per device, keyed on device_id. The stored signature status
                // survives only when both inf_name and version are unchanged, and IS treats two
                // NULLs as equal. Example: a stored row with oem12.inf and version 2.1 keeps its
                // status when the scan reports the same pair, but it is reset to Unknown when the
                // version becomes 2.2.
                await connection.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO installed_drivers (device_id, provider, version, driver_date, inf_name, signature_status, install_date)
                    VALUES (@DeviceId, @Provider, @Version, @DriverDate, @InfName, @Signature, @InstallDate)
                    ON CONFLICT (device_id) DO UPDATE SET
                        signature_status = CASE WHEN installed_drivers.inf_name IS excluded.inf_name AND installed_drivers.version IS excluded.version
                                                THEN installed_drivers.signature_status ELSE excluded.signature_status END,
                        provider = excluded.provider, version = excluded.version,
                        driver_date = excluded.driver_date, inf_name = excluded.inf_name, install_date = excluded.install_date;
                    """, new
                {
                    DeviceId = deviceId,
                    Provider = device.DriverProvider,
                    Version = device.DriverVersion,
                    DriverDate = device.DriverDate?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    device.InfName,
                    InstallDate = device.DriverInstallDate?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    Signature = SignatureStatus.Unknown.ToString()
                }, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
            else
            {
                // Without driver information, any driver row left from an earlier scan is removed
                // so GetAllAsync does not return stale driver data.
                await connection.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM installed_drivers WHERE device_id = @DeviceId;", new { DeviceId = deviceId },
                    transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
        }

        // Historie: jede erkannte Änderung wird protokolliert.
        // Geräte, die im aktuellen Scan nicht mehr vorhanden sind, bekommen den
        // Status „nicht vorhanden" und stehen damit nicht mehr als nutzbar da.
        var listed = new HashSet<string>(
            devices.Select(d => d.Id),
            StringComparer.OrdinalIgnoreCase);

        // Only devices from the state read before this snapshot are checked. Instance ids are
        // compared ignoring case, and devices already marked NotPresent are skipped, so repeated
        // scans do not rewrite them. Only the status changes; the driver row and last_detected are
        // left as they were.
        foreach (var missing in previous.Where(p =>
            !listed.Contains(p.InstanceId) && p.Status != DeviceStatus.NotPresent))
        {
            await connection.ExecuteAsync(new CommandDefinition("""
                UPDATE devices SET status = @Status WHERE device_instance_id = @InstanceId;
                """, new
                {
                    Status = DeviceStatus.NotPresent.ToString(),
                    InstanceId = missing.InstanceId
                },
                transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // The device_id subquery resolves to the row id after the upserts above, and it yields
        // NULL when no devices row has that instance id.
        foreach (var change in changes)
        {
            await connection.ExecuteAsync(new CommandDefinition("""
                INSERT INTO device_history (device_id, device_instance_id, event_type, description, event_date)
                VALUES ((SELECT id FROM devices WHERE device_instance_id = @InstanceId), @InstanceId, @Type, @Description, @Date);
                """, new
            {
                InstanceId = change.DeviceInstanceId,
                Type = change.Type.ToString(),
                change.Description,
                Date = change.Date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            },
            transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // The snapshot is committed only once all devices, absences and history rows have been
        // written.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A driver row is kept only when Windows named the driver's version, INF or provider.</summary>
    private static bool HasDriverInformation(HardwareDevice device) =>
        !string.IsNullOrWhiteSpace(device.DriverVersion) || !string.IsNullOrWhiteSpace(device.InfName)
        || !string.IsNullOrWhiteSpace(device.DriverProvider);

    /// <inheritdoc />
    public async Task<IReadOnlyList<HardwareDevice>> GetAllAsync(CancellationToken cancellationToken)
    {
        // A read-only query, so it uses no transaction.
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The order by class, then name, then instance id as a tiebreaker makes the result order
        // deterministic; the LEFT JOIN keeps devices that have no driver row, with null driver
        // fields.
        var rows = await connection.QueryAsync<DeviceRow>(new CommandDefinition("""
            SELECT d.device_instance_id AS InstanceId, d.device_name AS Name, d.manufacturer AS Manufacturer,
                   d.hardware_id AS HardwareId, d.hardware_ids_json AS HardwareIdsJson, d.compatible_ids_json AS CompatibleIdsJson,
                   d.device_class AS DeviceClass, d.class_guid AS ClassGuid, d.status AS Status, d.error_code AS ErrorCode,
                   d.service AS Service, d.location_info AS LocationInfo,
                   i.provider AS DriverProvider, i.version AS DriverVersion, i.driver_date AS DriverDate, i.inf_name AS InfName, i.install_date AS InstallDate
            FROM devices d
            LEFT JOIN installed_drivers i ON i.device_id = d.id
            ORDER BY d.device_class, d.device_name, d.device_instance_id;
            """, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Each row is mapped by ToDevice, so a malformed stored value yields a default rather than
        // failing the whole list.
        return rows.Select(ToDevice).ToList();
    }

    /// <summary>
    /// Both Id and DeviceInstanceId come from the stored instance id. An invalid GUID becomes null,
    /// unknown status text becomes Unknown, and each date is parsed leniently with its stored
    /// offset kept.
    /// </summary>
    private static HardwareDevice ToDevice(DeviceRow row) => new()
    {
        Id = row.InstanceId,
        DeviceInstanceId = row.InstanceId,
        DeviceName = row.Name,
        Manufacturer = row.Manufacturer,
        HardwareId = row.HardwareId,
        HardwareIds = ReadList(row.HardwareIdsJson),
        CompatibleIds = ReadList(row.CompatibleIdsJson),
        DeviceClass = row.DeviceClass,
        ClassGuid = Guid.TryParse(row.ClassGuid, out var guid) ? guid : null,
        Status = Enum.TryParse<DeviceStatus>(row.Status, out var status) ? status : DeviceStatus.Unknown,
        ErrorCode = row.ErrorCode.HasValue ? (int?)row.ErrorCode.Value : null,
        Service = row.Service,
        LocationInfo = row.LocationInfo,
        DriverProvider = row.DriverProvider,
        DriverVersion = row.DriverVersion,
        DriverDate = DateTimeOffset.TryParse(row.DriverDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var driverDate) ? driverDate : null,
        InfName = row.InfName,
        DriverInstallDate = ParseDate(row.InstallDate)
    };

    /// <summary>
    /// Null, empty or unparseable text returns null instead of throwing; RoundtripKind keeps the
    /// offset written by the "O" format.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
    {
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : null;
    }

    /// <summary>
    /// Blank text, the JSON literal null and malformed JSON each return an empty list, so callers
    /// never receive null.
    /// </summary>
    private static IReadOnlyList<string> ReadList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try { return (IReadOnlyList<string>?)JsonSerializer.Deserialize<List<string>>(json) ?? Array.Empty<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Dapper fills this by the column aliases in the previous-state query, so the property names
    /// must match those aliases.
    /// </summary>
    private sealed class StateRow
    {
        public string InstanceId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// Held as long? because SQLite integers are 64-bit; it is narrowed to int? when the
        /// snapshot state is built.
        /// </summary>
        public long? ErrorCode { get; set; }
        public string? DriverVersion { get; set; }
        public string? InfName { get; set; }
    }

    /// <summary>
    /// Dapper fills this by the column aliases in GetAllAsync; dates and lists stay as stored text
    /// until ToDevice parses them.
    /// </summary>
    private sealed class DeviceRow
    {
        public string InstanceId { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Manufacturer { get; set; }
        public string? HardwareId { get; set; }
        public string? HardwareIdsJson { get; set; }
        public string? CompatibleIdsJson { get; set; }
        public string? DeviceClass { get; set; }
        public string? ClassGuid { get; set; }
        public string Status { get; set; } = "";
        public long? ErrorCode { get; set; }
        public string? Service { get; set; }
        public string? LocationInfo { get; set; }
        public string? DriverProvider { get; set; }
        public string? DriverVersion { get; set; }
        /// <summary>
        /// Raw stored text, parsed inline in ToDevice with the same rules as ParseDate.
        /// </summary>
        public string? DriverDate { get; set; }
        public string? InfName { get; set; }
        public string? InstallDate { get; set; }
    }
}
