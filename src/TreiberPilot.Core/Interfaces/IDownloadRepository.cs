/*
 * Saves download records one at a time and reads back the most recent ones, at most count.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDownloadRepository
{
    Task SaveAsync(DownloadRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<DownloadRecord>> GetRecentAsync(int count, CancellationToken cancellationToken);
}
