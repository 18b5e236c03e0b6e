using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IScanHistoryRepository
{
    /// <summary>
    /// Liefert die Kennung, unter der der vorhandene Eintrag verfügbar gemacht wird.
    /// </summary>
    Task<long> AddAsync(ScanHistoryEntry entry, CancellationToken cancellationToken);

    Task<IReadOnlyList<ScanHistoryEntry>> GetRecentAsync(int count, CancellationToken cancellationToken);
}
