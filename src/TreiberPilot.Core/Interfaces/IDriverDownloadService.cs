using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

/// <summary>
/// Verantwortlich für Paketbeschaffung und Speicherverwaltung, nicht für die Installation.
/// </summary>
public interface IDriverDownloadService
{
    /// <summary>
    /// Antwortet ausschließlich unmittelbar. Prüft nichts am Dateisystem und legt kein Verzeichnis an.
    /// </summary>
    string? GetUnavailableReason(DriverCandidate candidate);

    /// <summary>
    /// The target device is passed alongside the candidate. Installing the package is left to
    /// IDriverInstallationService.
    /// </summary>
    Task<DownloadResult> DownloadAsync(
        DriverCandidate candidate,
        HardwareDevice device,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reine Dateisystemauszählung; überträgt nichts.
    /// </summary>
    DownloadStorageInfo GetStorageInfo();

    /// <summary>
    /// Removes downloaded packages and returns a count. It does not touch installed drivers.
    /// </summary>
    Task<int> DeletePackagesAsync(CancellationToken cancellationToken);
}
