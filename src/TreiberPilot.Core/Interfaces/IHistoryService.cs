/*
 * Reads history entries, optionally only those after a given time.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IHistoryService
{
    Task<IReadOnlyList<HistoryEntry>> GetAsync(DateTimeOffset? since, CancellationToken cancellationToken);
}
