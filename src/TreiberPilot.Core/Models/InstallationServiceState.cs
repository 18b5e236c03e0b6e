/*
 * Four installation service states; Unknown is zero, so a default value says nothing.
 */
namespace TreiberPilot.Core.Models;

public enum InstallationServiceState
{
    Unknown = 0,
    NotInstalled = 1,
    Stopped = 2,
    Running = 3,
}
