/*
 * Six signature states; zero is Unknown, so a value that was never set never reads as Signed.
 */
namespace TreiberPilot.Core.Enums;

public enum SignatureStatus
{
    Unknown = 0,
    Signed = 1,
    Unsigned = 2,
    Invalid = 3,
    Revoked = 4,
    Untrusted = 5,
}
