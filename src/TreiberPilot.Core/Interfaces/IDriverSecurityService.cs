using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

/// <summary>
/// Checks one package with its source URI, candidate and target device taken into account.
/// </summary>
public interface IDriverSecurityService
{
    /// <param name="workDirectory">Frei nutzbar für die Entpackung; muss dem Aufruf allein gehören.</param>
    /// <exception cref="OperationCanceledException">Abbruch über <paramref name="cancellationToken"/>.</exception>
    Task<PackageVerification> VerifyAsync(
        string packagePath,
        Uri sourceUri,
        DriverCandidate candidate,
        HardwareDevice device,
        string workDirectory,
        CancellationToken cancellationToken);
}
