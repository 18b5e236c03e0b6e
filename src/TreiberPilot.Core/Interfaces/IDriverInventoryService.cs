/*
 * Holds the current driver inventory, offers an explicit refresh and a get-or-refresh call, and
 * lists the installed drivers.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverInventoryService
{
    /// <summary>
    /// Nullable, so callers must handle the case where no inventory is held yet.
    /// </summary>
    DriverInventory? Current { get; }

    Task<IReadOnlyList<InstalledDriver>> GetInstalledDriversAsync(CancellationToken cancellationToken);

    Task<DriverInventory> RefreshAsync(CancellationToken cancellationToken);

    Task<DriverInventory> GetOrRefreshAsync(CancellationToken cancellationToken);
}
