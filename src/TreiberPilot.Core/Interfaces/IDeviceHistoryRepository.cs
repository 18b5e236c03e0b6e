/*
 * Reads device history entries, optionally only those after a given time, with at most max
 * entries.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDeviceHistoryRepository
{
    Task<IReadOnlyList<DeviceHistoryEntry>> GetAsync(DateTimeOffset? since, int max, CancellationToken cancellationToken);
}
