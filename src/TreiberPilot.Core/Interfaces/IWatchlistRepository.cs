/*
 * Watchlist storage: read all entries, add one, remove one by device instance ID, or update a
 * batch.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IWatchlistRepository
{
    Task<IReadOnlyList<WatchlistEntry>> GetAllAsync(CancellationToken cancellationToken);

    Task AddAsync(WatchlistEntry entry, CancellationToken cancellationToken);

    /// <summary>
    /// Removal is keyed only by device instance ID, so that ID identifies an entry.
    /// </summary>
    Task RemoveAsync(string deviceInstanceId, CancellationToken cancellationToken);

    /// <summary>
    /// Updates the given entries in one call.
    /// </summary>
    Task UpdateAsync(IReadOnlyList<WatchlistEntry> entries, CancellationToken cancellationToken);
}
