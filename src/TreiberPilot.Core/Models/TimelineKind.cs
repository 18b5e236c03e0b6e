/*
 * Seven timeline kinds; Installation is zero, so a value that was never set reads as an
 * installation.
 */
namespace TreiberPilot.Core.Models;

public enum TimelineKind
{
    Installation = 0,
    Revert = 1,
    Restore = 2,
    DriverChange = 3,
    BlueScreen = 4,
    UnexpectedShutdown = 5,
    Error = 6,
}
