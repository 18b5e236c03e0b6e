/*
 * Records a batch of driver source search results.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverCatalogService
{
    Task RecordAsync(IReadOnlyList<DriverSourceResult> results, CancellationToken cancellationToken);
}
