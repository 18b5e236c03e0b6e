/*
 * Stores device snapshots with their detection time and reads back the stored devices.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDeviceRepository
{
    /// <summary>
    /// One detectedAt value applies to the whole list, so every device in a snapshot shares the
    /// same time.
    /// </summary>
    Task SaveSnapshotAsync(IReadOnlyList<HardwareDevice> devices, DateTimeOffset detectedAt, CancellationToken cancellationToken);

    Task<IReadOnlyList<HardwareDevice>> GetAllAsync(CancellationToken cancellationToken);
}
