/*
 * Seven driver states; a value that was never set is Unknown (zero), not Current.
 */
namespace TreiberPilot.Core.Enums;

public enum DriverStatus
{
    Unknown = 0,
    Current = 1,
    UpdateAvailable = 2,
    Missing = 3,
    Error = 4,
    Incompatible = 5,
    VerificationRequired = 6,
}
