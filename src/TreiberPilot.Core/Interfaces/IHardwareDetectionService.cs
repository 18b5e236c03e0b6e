/*
 * Detects hardware devices and returns them as a read-only list.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IHardwareDetectionService
{
    Task<IReadOnlyList<HardwareDevice>> DetectDevicesAsync(CancellationToken cancellationToken);
}
