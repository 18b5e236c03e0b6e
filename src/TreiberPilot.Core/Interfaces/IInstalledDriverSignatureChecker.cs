/*
 * Checks the signature of an installed driver, identified by both its published INF name and its
 * original INF name.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IInstalledDriverSignatureChecker
{
    Task<InstalledSignatureCheck> VerifyAsync(
        string publishedInfName,
        string originalInfName,
        CancellationToken cancellationToken);
}
