/*
 * Reads device-to-driver match data in one asynchronous call.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDeviceDriverMatchSource
{
    Task<DeviceDriverMatchResult> ReadAsync(CancellationToken cancellationToken);
}
