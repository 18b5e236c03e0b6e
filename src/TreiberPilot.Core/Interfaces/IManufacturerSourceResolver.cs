/*
 * Maps a device, or a system manufacturer name that may be null, to manufacturer source metadata;
 * both lookups may return none.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IManufacturerSourceResolver
{
    ManufacturerSourceMetadata? ResolveDevice(HardwareDevice device);

    ManufacturerSourceMetadata? ResolveSystem(string? systemManufacturer);
}
