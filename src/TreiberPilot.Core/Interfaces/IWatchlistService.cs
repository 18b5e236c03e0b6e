/*
 * Device watchlist that reads entries, marks a device as watched or not, and raises Changed.
 * Checks run either on demand or through CheckIfDueAsync together with IsDueAsync.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IWatchlistService
{
    event EventHandler? Changed;

    Task<IReadOnlyList<WatchlistEntry>> GetAsync(CancellationToken cancellationToken);

    Task SetWatchedAsync(HardwareDevice device, bool watched, CancellationToken cancellationToken);

    Task<bool> IsDueAsync(CancellationToken cancellationToken);

    Task<WatchlistCheckResult> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Unlike CheckAsync, the result is nullable, so callers must handle a call that yields no
    /// check result.
    /// </summary>
    Task<WatchlistCheckResult?> CheckIfDueAsync(CancellationToken cancellationToken);
}
