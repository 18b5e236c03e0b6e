/*
 * Four package check states; Passed is zero, so a value that was never set reads as passed.
 */
namespace TreiberPilot.Core.Models;

public enum PackageCheckState
{
    Passed = 0,
    Warning = 1,
    Failed = 2,
    NotApplicable = 3,
}
