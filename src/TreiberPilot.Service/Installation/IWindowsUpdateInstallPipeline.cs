using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Installiert einen Treiber, den Windows Update anbietet.
/// </summary>
public interface IWindowsUpdateInstallPipeline
{
    /// <summary>
    /// Refusals and the handled errors come back as a failed result, while cancellation is
    /// rethrown.
    /// </summary>
    Task<InstallationResult> RunAsync(
        InstallWindowsUpdateRequest request,
        Func<string, Task> progress,
        CancellationToken cancellationToken);
}
