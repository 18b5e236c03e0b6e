/*
 * Reads and applies the scheduled maintenance task; both calls may return no state.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IMaintenanceScheduler
{
    Task<MaintenanceTaskState?> GetStateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// daysInterval is nullable, so null is an accepted input that differs from any count of days.
    /// </summary>
    Task<MaintenanceTaskState?> ApplyAsync(int? daysInterval, CancellationToken cancellationToken);
}
