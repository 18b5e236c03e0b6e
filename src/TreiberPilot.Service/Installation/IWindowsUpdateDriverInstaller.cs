using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Findet Treiberangebote von Windows Update und installiert sie. Diese Grenze fasst die COM-API des
/// Windows Update Agent zusammen, damit die Installationsabläufe ohne Dienst, Windows-Update-Aufruf und
/// Systemzustand geprüft werden können.
/// </summary>
public interface IWindowsUpdateDriverInstaller
{
    /// <summary>
    /// Sucht bei Windows Update nach einem bestimmten Treiber und liefert das Angebot - oder
    /// <c>null</c>, wenn die Suche nichts findet.
    /// </summary>
    Task<IWindowsUpdateDriverHandle?> FindAsync(string updateId, CancellationToken cancellationToken);
}

/// <summary>
/// Ein bei Windows Update gefundener Treiber, am Leben gehalten bis zur Installation.
/// </summary>
public interface IWindowsUpdateDriverHandle : IDisposable
{
    /// <summary>
    /// The offer as found by the search. The pipeline checks its hardware ID and license state
    /// before downloading.
    /// </summary>
    WindowsUpdateOffer Offer { get; }
    /// <summary>
    /// The pipeline calls this only when Offer.IsDownloaded is false.
    /// </summary>
    Task<WindowsUpdateStepResult> DownloadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The pipeline judges this result together with the device state afterwards, since reported
    /// success alone does not prove a driver change.
    /// </summary>
    Task<WindowsUpdateStepResult> InstallAsync(CancellationToken cancellationToken);
}
