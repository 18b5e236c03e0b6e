/*
 * Saves driver backup records one at a time and reads back the most recent ones, at most count.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverBackupRepository
{
    Task SaveAsync(DriverBackupRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<DriverBackupRecord>> GetRecentAsync(int count, CancellationToken cancellationToken);
}
