/*
 * Six device states; zero is Unknown, so a default value says nothing about the device.
 */
namespace TreiberPilot.Core.Enums;

public enum DeviceStatus
{
    Unknown = 0,
    Working = 1,
    Error = 2,
    Disabled = 3,
    NotPresent = 4,
    DriverMissing = 5,
}
