/*
 * Reads Windows event log entries after a given time, with at most maxPerLog entries per log.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IWindowsEventLogReader
{
    Task<EventLogReadResult> ReadAsync(DateTimeOffset since, int maxPerLog, CancellationToken cancellationToken);
}
