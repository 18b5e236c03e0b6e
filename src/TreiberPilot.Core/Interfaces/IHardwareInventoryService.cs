using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IHardwareInventoryService
{
    /// <summary>
    /// Non-nullable, unlike IDriverInventoryService.Current, so there is always a value to read.
    /// </summary>
    DeviceInventory Current { get; }

    Task<DeviceInventory> RefreshAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Liefert den zuletzt ermittelten Gerätebestand; ist noch keiner vorhanden, wird er einmalig ermittelt.
    /// </summary>
    Task<DeviceInventory> GetOrRefreshAsync(CancellationToken cancellationToken);
}
