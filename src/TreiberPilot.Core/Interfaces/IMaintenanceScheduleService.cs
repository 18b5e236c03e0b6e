/*
 * Syncs a maintenance task, keeps the last state it saw, and raises StateChanged; Start begins its
 * work.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IMaintenanceScheduleService
{
    event EventHandler<MaintenanceTaskState>? StateChanged;

    Task<MaintenanceTaskState> SyncAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Null until some state is known.
    /// </summary>
    MaintenanceTaskState? LastState { get; }

    void Start();
}
