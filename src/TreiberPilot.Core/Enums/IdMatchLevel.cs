/*
 * Match strength is ordered by value (None 0, CompatibleId 1, HardwareId 2), so a numeric
 * comparison ranks HardwareId above CompatibleId.
 */
namespace TreiberPilot.Core.Enums;

public enum IdMatchLevel
{
    None = 0,
    CompatibleId = 1,
    HardwareId = 2,
}
