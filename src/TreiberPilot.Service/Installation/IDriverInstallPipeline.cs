using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Hält die gesamte Treiberinstallation als eine zusammenhängende, einmal testbare Einheit zusammen.
/// </summary>
public interface IDriverInstallPipeline
{
    /// <param name="progress">Statusmeldungen an den Aufrufer; wird fortlaufend während des Vorgangs gerufen.</param>
    Task<InstallationResult> RunAsync(InstallPackageRequest request, Func<string, Task> progress, CancellationToken cancellationToken);
}
