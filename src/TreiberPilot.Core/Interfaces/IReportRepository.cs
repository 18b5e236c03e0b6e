/*
 * Adds report records and reads them, optionally only those after a given time, with at most max
 * records.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IReportRepository
{
    Task AddAsync(ReportRecord record, CancellationToken cancellationToken);

    Task<IReadOnlyList<ReportRecord>> GetAsync(DateTimeOffset? since, int max, CancellationToken cancellationToken);
}
