/*
 * Seven device history event types; the zero default is Inventory.
 */
namespace TreiberPilot.Core.Models;

public enum DeviceHistoryEventType
{
    Inventory = 0,
    Added = 1,
    Removed = 2,
    Reconnected = 3,
    DriverChanged = 4,
    ProblemDetected = 5,
    ProblemResolved = 6,
}
