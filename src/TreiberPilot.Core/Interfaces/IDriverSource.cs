/*
 * A named driver source that searches for a batch of devices, with a text describing what data it
 * transfers.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverSource
{
    string SourceName { get; }

    string DataTransferDescription { get; }

    Task<DriverSourceResult> SearchAsync(
        IReadOnlyList<HardwareDevice> devices,
        CancellationToken cancellationToken);
}
