using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverScanService
{
    /// <summary>
    /// Non-nullable, so an implementation must supply a result even before the first scan.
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
