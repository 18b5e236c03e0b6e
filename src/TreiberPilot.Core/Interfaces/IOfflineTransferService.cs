/*
 * Offline transfer in a chain of types. A HardwareReport is built from devices and system data,
 * saved to a directory, loaded again from a path, and turned back into devices. It is then bundled
 * with packages into a transfer directory. FindTransfersAsync yields entries for
 * ImportTransferAsync, whose imported packages VerifyImportedAsync checks one device at a time.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IOfflineTransferService
{
    HardwareReport CreateReport(IReadOnlyList<HardwareDevice> devices, SystemInformation system);

    Task<string> SaveReportAsync(HardwareReport report, string directory, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a HardwareReportLoadResult rather than a bare report, so callers read the outcome
    /// from that result.
    /// </summary>
    Task<HardwareReportLoadResult> LoadReportAsync(string path, CancellationToken cancellationToken);

    IReadOnlyList<HardwareDevice> ToDevices(HardwareReport report);

    /// <summary>
    /// Reuses BackupRunResult and BackupProgress, so transfers report their outcome and progress in
    /// the same types as driver backups.
    /// </summary>
    Task<BackupRunResult> CreateTransferAsync(
        HardwareReport report,
        IReadOnlyList<OfflinePackage> packages,
        string targetDirectory,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<OfflineTransferEntry>> FindTransfersAsync(string directory, CancellationToken cancellationToken);

    /// <summary>
    /// Takes an entry from FindTransfersAsync; each returned package is then checked against a
    /// device through VerifyImportedAsync.
    /// </summary>
    Task<IReadOnlyList<OfflineImportedPackage>> ImportTransferAsync(
        OfflineTransferEntry transfer,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken);

    Task<PackageVerification> VerifyImportedAsync(
        OfflineImportedPackage package,
        HardwareDevice device,
        CancellationToken cancellationToken);
}
