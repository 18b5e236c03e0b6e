/*
 * Eight history categories with explicit values; Device is the zero default.
 */
namespace TreiberPilot.Core.Models;

public enum HistoryCategory
{
    Device = 0,
    DriverChange = 1,
    Problem = 2,
    Installation = 3,
    Restore = 4,
    Backup = 5,
    Scan = 6,
    Report = 7,
}
