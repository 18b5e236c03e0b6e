/*
 * Six tool verdicts; Unknown is zero, so a verdict that was never set says nothing.
 */
namespace TreiberPilot.Core.Models;

public enum SystemToolVerdict
{
    Unknown = 0,
    Healthy = 1,
    ProblemsFound = 2,
    Repaired = 3,
    NotRepairable = 4,
    Failed = 5,
}
