/*
 * Six driver source states; the zero default is Searched.
 */
namespace TreiberPilot.Core.Models;

public enum DriverSourceState
{
    Searched = 0,
    NotApplicable = 1,
    Disabled = 2,
    Unavailable = 3,
    Failed = 4,
    TimedOut = 5,
}
