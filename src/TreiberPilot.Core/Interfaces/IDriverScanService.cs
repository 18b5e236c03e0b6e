using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverScanService
{
    /// <summary>
    /// Null until the first scan has finished.
    /// </summary>
    ScanResult? Current { get; }

    bool IsScanning { get; }

    /// <summary>
    /// Raised with the finished result, independent of which ScanAsync overload was used.
    /// </summary>
    event EventHandler<ScanResult> ScanCompleted;

    Task<ScanResult> ScanAsync(CancellationToken cancellationToken);

    Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken cancellationToken);
}
