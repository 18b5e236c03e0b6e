/*
 * Four license statuses; None is zero, so a value that was never set means no license.
 */
namespace TreiberPilot.Core.Models;

public enum LicenseStatus
{
    None = 0,
    Active = 1,
    Expired = 2,
    Invalid = 3,
}
