/*
 * Four compatibility states; the zero default is NotAssessed, so a field that was never set reads
 * as unassessed.
 */
namespace TreiberPilot.Core.Enums;

public enum CompatibilityStatus
{
    NotAssessed = 0,
    Compatible = 1,
    Incompatible = 2,
    Unverified = 3,
}
