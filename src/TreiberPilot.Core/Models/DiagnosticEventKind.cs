/*
 * Twelve diagnostic event kinds with explicit values 0 to 11; Other is zero, so a kind that was
 * never set reads as Other.
 */
namespace TreiberPilot.Core.Models;

public enum DiagnosticEventKind
{
    Other = 0,
    UnexpectedShutdown = 1,
    BugCheck = 2,
    DriverError = 3,
    DisplayTimeout = 4,
    DiskError = 5,
    HardwareError = 6,
    DeviceProblem = 7,
    DriverInstalled = 8,
    DeviceRemoved = 9,
    DriverFrameworkError = 10,
    ServiceError = 11,
}
