namespace TreiberPilot.Service.Installation;

/// <summary>Führt die pnputil-Aufrufe des Dienstes aus.</summary>
public interface IPnpUtilInstaller
{
    /// <summary>
    /// Takes a path to an INF file, whereas export and delete take the published INF name.
    /// </summary>
    Task<PnpUtilResult> AddAndInstallAsync(string infPath, CancellationToken cancellationToken);

    /// <summary>
    /// The target directory receives the exported copy of the named driver package.
    /// </summary>
    Task<PnpUtilResult> ExportDriverAsync(string publishedInfName, string targetDirectory, CancellationToken cancellationToken);

    /// <summary>Installiert das Treiberpaket nur für die angegebene Hardware-ID.</summary>
    Task<PnpUtilResult> InstallForHardwareIdAsync(string infPath, string hardwareId, CancellationToken cancellationToken);

    /// <summary>Löscht das Treiberpaket aus dem Treiberspeicher;
    /// <paramref name="uninstall"/> entfernt es zusätzlich von den Geräten.</summary>
    Task<PnpUtilResult> DeleteDriverAsync(string publishedInfName, bool uninstall, CancellationToken cancellationToken);

    /// <summary>
    /// Addresses one device by its instance ID, not by hardware ID.
    /// </summary>
    Task<PnpUtilResult> ScanDeviceAsync(string deviceInstanceId, CancellationToken cancellationToken);
}
