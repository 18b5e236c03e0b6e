/*
 * Three operations that change drivers (install, restore from a backup, and revert an
 * installation). Each takes its own request type, optional text progress and a cancellation token,
 * and returns an InstallationResult. A separate query reports the installation service state.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverInstallationService
{
    Task<InstallationResult> InstallAsync(
        InstallationRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);

    Task<InstallationResult> RestoreBackupAsync(
        DriverRestoreRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);

    Task<InstallationResult> RevertInstallationAsync(
        InstallationRevertRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns one of the InstallationServiceState values: Unknown, NotInstalled, Stopped or
    /// Running.
    /// </summary>
    Task<InstallationServiceState> GetServiceStateAsync(CancellationToken cancellationToken);
}
