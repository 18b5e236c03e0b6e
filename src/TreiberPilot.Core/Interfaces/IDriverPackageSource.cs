/*
 * Reads driver packages in one call and wraps them in a read result.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverPackageSource
{
    Task<DriverPackageReadResult> ReadPackagesAsync(CancellationToken cancellationToken);
}
