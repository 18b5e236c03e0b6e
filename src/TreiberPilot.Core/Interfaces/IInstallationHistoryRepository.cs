/*
 * Saves installation records one at a time and reads the most recent ones, at most count.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IInstallationHistoryRepository
{
    Task SaveAsync(InstallationRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<InstallationRecord>> GetRecentAsync(int count, CancellationToken cancellationToken);
}
