using TreiberPilot.Core.Models;
using TreiberPilot.Licensing;

namespace TreiberPilot.Service.Ipc;

/// <summary>
/// Entscheidet im Dienst allein aus dem mitgeschickten Lease, ob installiert werden darf: er muss
/// mit dem eingebauten Schlüssel signiert, für diesen PC ausgestellt und gültig sein und die
/// Installation freischalten.
/// </summary>
public sealed class LicenseGate(TimeProvider time) : ILicenseGate
{
    public string? CheckInstall(LicenseLease? lease)
    {
        try
        {
            var check = LeaseVerifier.Verify(lease, TrustedLicenseKeys.Production,
                DeviceIdentity.HashDeviceId(DeviceIdentity.Current()), time.GetUtcNow());
            return check.IsValid && check.Payload!.Features.Contains(ProFeatures.Key(ProFeature.DriverInstall))
                ? null
                : ProFeatures.LockedMessage(ProFeature.DriverInstall);
        }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException
                                              or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Without this PC's identity no lease can be checked, so nothing is unlocked.
            return ProFeatures.LockedMessage(ProFeature.DriverInstall);
        }
    }
}
