/*
 * Saves a whole driver inventory and reads back two parts of it separately: installed drivers and
 * driver packages.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverRepository
{
    Task SaveAsync(DriverInventory inventory, CancellationToken cancellationToken);

    Task<IReadOnlyList<InstalledDriver>> GetInstalledDriversAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<DriverPackage>> GetPackagesAsync(CancellationToken cancellationToken);
}
