/*
 * Four scan intervals; Manual is zero, so a default value selects Manual.
 */
namespace TreiberPilot.Core.Enums;

public enum ScanSchedule
{
    Manual = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
}
