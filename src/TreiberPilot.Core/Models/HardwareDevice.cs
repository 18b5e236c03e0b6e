/*
 * Holds one Plug and Play device as a set of init-only properties that cannot change after
 * construction. The list properties default to empty lists and the string identifiers default to
 * empty strings rather than null. The two computed flags read only Status, so they always agree
 * with whatever status the object was built with.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Ein über Windows Plug and Play erkanntes Gerät.</summary>
public sealed class HardwareDevice
{
    public string Id { get; init; } = "";

    public string DeviceName { get; init; } = "";

    public string? Manufacturer { get; init; }

    public string? HardwareId { get; init; }

    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    public IReadOnlyList<string> CompatibleIds { get; init; } = [];

    public string DeviceInstanceId { get; init; } = "";

    public string? DeviceClass { get; init; }

    public Guid? ClassGuid { get; init; }

    public DeviceStatus Status { get; init; }

    public int? ErrorCode { get; init; }

    public string? DriverVersion { get; init; }

    public DateTimeOffset? DriverDate { get; init; }

    public DateTimeOffset? DriverInstallDate { get; init; }

    public string? DriverProvider { get; init; }

    public string? InfName { get; init; }

    public string? Service { get; init; }

    public string? LocationInfo { get; init; }

    /// <summary>
    /// Every status except NotPresent counts as present, including Error and DriverMissing.
    /// </summary>
    public bool IsPresent => Status != DeviceStatus.NotPresent;

    /// <summary>
    /// Only Error and DriverMissing count as problems; ErrorCode is not consulted, so a device with
    /// a code but another status reports false.
    /// </summary>
    public bool HasProblem => Status is DeviceStatus.Error or DeviceStatus.DriverMissing;
}
