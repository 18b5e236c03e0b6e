using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Hardware;

/// <summary>Macht aus den Rohdaten der Geräte die Geräte, mit denen TreiberPilot arbeitet.</summary>
public sealed class HardwareDetectionService : IHardwareDetectionService
{
    private readonly IDeviceDataSource _source;
    private readonly ILogger<HardwareDetectionService> _logger;

    public HardwareDetectionService(IDeviceDataSource source, ILogger<HardwareDetectionService> logger)
    {
        _source = source;
        _logger = logger;
    }

    public async Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken)
    {
        // SetupAPI blocks, so the enumeration runs on the thread pool.
        var records = await Task.Run(() => _source.ReadDevices(cancellationToken), cancellationToken).ConfigureAwait(false);
        var devices = new List<HardwareDevice>(records.Count);
        foreach (var record in records)
        {
            if (record.InstanceId is null)
            {
                _logger.LogWarning("Gerät ohne Instanzpfad übersprungen ({Name}).", record.FriendlyName ?? record.Description);
                continue;
            }

            devices.Add(ToDevice(record));
        }

        _logger.LogInformation("{Count} Geräte erkannt.", devices.Count);
        return devices;
    }

    /// <summary>
    /// Fields Windows did not deliver stay null. A device whose status could not be read is Unknown,
    /// not Working.
    /// </summary>
    public static HardwareDevice ToDevice(RawDeviceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var id = record.InstanceId ?? "";
        return new HardwareDevice
        {
            Id = id,
            DeviceInstanceId = id,
            DeviceName = record.FriendlyName ?? record.Description ?? id,
            Manufacturer = record.Manufacturer,
            HardwareId = record.HardwareIds?.FirstOrDefault(),
            HardwareIds = record.HardwareIds ?? [],
            CompatibleIds = record.CompatibleIds ?? [],
            DeviceClass = record.ClassName,
            ClassGuid = record.ClassGuid,
            Status = StatusOf(record),
            ErrorCode = record.ProblemCode > 0 ? (int)record.ProblemCode : null,
            DriverVersion = record.DriverVersion,
            DriverDate = record.DriverDate,
            DriverInstallDate = record.InstallDate,
            DriverProvider = record.DriverProvider,
            InfName = record.InfName,
            Service = record.Service,
            LocationInfo = record.LocationInfo,
        };
    }

    private static DeviceStatus StatusOf(RawDeviceRecord record) => record switch
    {
        { IsPresent: false } => DeviceStatus.NotPresent,
        { ProblemCode: SetupApiErrorCodes.Disabled } => DeviceStatus.Disabled,
        { ProblemCode: SetupApiErrorCodes.NoDriverInstalled } => DeviceStatus.DriverMissing,
        { ProblemCode: > 0 } => DeviceStatus.Error,
        { StatusFlags: null } => DeviceStatus.Unknown,
        _ => DeviceStatus.Working,
    };
}
