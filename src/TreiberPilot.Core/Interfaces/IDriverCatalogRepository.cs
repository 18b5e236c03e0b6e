/*
 * Catalog storage that saves entries in batches, looks them up by a single hardware ID string, and
 * counts all stored entries.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverCatalogRepository
{
    Task SaveAsync(IReadOnlyList<CatalogEntry> entries, CancellationToken cancellationToken);

    /// <summary>
    /// The key is one hardware ID, so a device with several IDs needs one call for each ID.
    /// </summary>
    Task<IReadOnlyList<CatalogEntry>> GetByHardwareIdAsync(string hardwareId, CancellationToken cancellationToken);

    Task<int> CountAsync(CancellationToken cancellationToken);
}
