/*
 * Holds a fixed list of detected devices with its detection time and derives counts and graphics
 * adapter names only from devices marked present, re-filtering the list on each access.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Die gerätebasierte Bestandsaufnahme: was Windows an Hardware erkennt.</summary>
public sealed class DeviceInventory
{
    public DeviceInventory(IReadOnlyList<HardwareDevice> devices, DateTimeOffset detectedAt)
    {
        // A null list is rejected, but an empty one is accepted and yields zero counts and no
        // adapters.
        ArgumentNullException.ThrowIfNull(devices);

        Devices = devices;
        DetectedAt = detectedAt;
    }

    public IReadOnlyList<HardwareDevice> Devices { get; }
    public DateTimeOffset DetectedAt { get; }

    /// <summary>Geräte, die Windows aktuell sieht.</summary>
    public IEnumerable<HardwareDevice> PresentDevices => Devices.Where(d => d.IsPresent);

    public int PresentCount => PresentDevices.Count();
    /// <summary>
    /// Problem and disabled counts skip devices that are not present.
    /// </summary>
    public int ProblemCount => PresentDevices.Count(d => d.HasProblem);
    public int DisabledCount => PresentDevices.Count(d => d.Status == DeviceStatus.Disabled);

    /// <summary>Namen der erkannten Grafikkarten (Geräteklasse "Display"), ohne Duplikate.</summary>
    public IReadOnlyList<string> GraphicsAdapters =>
        PresentDevices
            .Where(d => string.Equals(d.DeviceClass, "Display", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.DeviceName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
