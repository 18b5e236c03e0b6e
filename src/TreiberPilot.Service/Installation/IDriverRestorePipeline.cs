using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Hält die Wiederherstellung eines Treibers als eine zusammenhängende, einmal testbare Einheit zusammen.
/// </summary>
public interface IDriverRestorePipeline
{
    /// <param name="progress">Statusmeldungen an den Aufrufer; wird fortlaufend während des Vorgangs gerufen.</param>
    Task<InstallationResult> RestoreAsync(RestoreBackupRequest request, Func<string, Task> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a RevertInstallationRequest rather than a backup request. Progress and the
    /// InstallationResult work as for RestoreAsync.
    /// </summary>
    Task<InstallationResult> RevertAsync(RevertInstallationRequest request, Func<string, Task> progress, CancellationToken cancellationToken);
}
