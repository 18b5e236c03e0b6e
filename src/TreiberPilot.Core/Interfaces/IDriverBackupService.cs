using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverBackupService
{
    /// <summary>
    /// Antwortet ausschließlich unmittelbar. Prüft, ob ein Eintrag überhaupt sichernfähig ist; löst dafür nichts aus und liest nichts im Dateisystem.
    /// </summary>
    string? GetUnavailableReason(DriverEntry entry);

    /// <summary>
    /// progress may be null. The outcome for the whole run comes back as BackupRunResult.
    /// </summary>
    Task<BackupRunResult> BackupAsync(
        IReadOnlyList<DriverEntry> entries,
        string targetDirectory,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// This only lists backups under the directory. Checking them is left to VerifyAsync.
    /// </summary>
    Task<IReadOnlyList<DriverBackupEntry>> FindBackupsAsync(string directory, CancellationToken cancellationToken);

    Task<BackupVerification> VerifyAsync(string backupFolder, CancellationToken cancellationToken);

    /// <summary>
    /// Erkennt eine ausgepackte Lieferung am Paketsatz (<c>backup/*/manifest.json</c>) und prüft sie.
    /// Eine einfache Sicherung liegt nicht so; sie läuft über <see cref="VerifyAsync"/> und verlangt dort ihr DriverStore-Manifest.
    /// </summary>
    Task<BackupVerification> VerifyExportedPackageAsync(string folder, CancellationToken cancellationToken);

    /// <summary>
    /// Import returns the same BackupRunResult as a backup run, so both are handled alike.
    /// </summary>
    Task<BackupRunResult> ImportAsync(string sourceDirectory, string importDirectory, CancellationToken cancellationToken);
}
