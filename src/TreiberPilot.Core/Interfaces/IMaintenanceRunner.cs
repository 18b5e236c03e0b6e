/*
 * Runs one maintenance pass and returns its result.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IMaintenanceRunner
{
    Task<MaintenanceRunResult> RunAsync(CancellationToken cancellationToken);
}
