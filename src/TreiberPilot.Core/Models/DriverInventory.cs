/*
 * Bundles a device inventory, the per-device driver entries and the OEM package read result,
 * stamped with a creation time. The counts and the unassigned-package list are computed again on
 * every access by scanning these collections, so nothing is cached.
 */
namespace TreiberPilot.Core.Models;

using TreiberPilot.Core.Enums;

/// <summary>Geraete + Treiber + OEM-Paketkatalog. Gemeinsame Abfragen.</summary>
public sealed class DriverInventory
{
    public DriverInventory(DeviceInventory devices, IReadOnlyList<DriverEntry> entries,
                           DriverPackageReadResult packages, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(packages);

        Devices = devices;
        Entries = entries;
        PackageResult = packages;
        CreatedAt = createdAt;
    }

    public DeviceInventory Devices { get; }
    public IReadOnlyList<DriverEntry> Entries { get; }
    public DriverPackageReadResult PackageResult { get; }
    public DateTimeOffset CreatedAt { get; }

    public int InstalledCount => Entries.Count(e => e.Driver is not null);
    /// <summary>
    /// Counts only entries that have a driver whose IsInboxDriver is false; entries without any
    /// driver fail the property pattern and are not counted.
    /// </summary>
    public int ThirdPartyCount => Entries.Count(e => e.Driver is { IsInboxDriver: false });
    public int MissingCount => Entries.Count(e => e.Device.Status == DeviceStatus.DriverMissing);
    public int ErrorCount => Entries.Count(e => e.Device.Status == DeviceStatus.Error);

    /// <summary>OEM-Pakete, die mit keinem Geraet zusammenhaengen (und keine Erweiterungen sind).</summary>
    public IReadOnlyList<DriverPackage> UnassignedPackages
    {
        get
        {
            // Device INF names, with nulls dropped by OfType, are matched case-insensitively
            // against each package's PublishedName.
            var used = new HashSet<string>(
                Devices.Devices.Select(d => d.InfName).OfType<string>(),
                StringComparer.OrdinalIgnoreCase);
            return PackageResult.Packages
                .Where(p => !p.IsExtension && !used.Contains(p.PublishedName))
                .ToList();
        }
    }

    /// <summary>
    /// Matches the device ID ordinally and case-sensitively, returning the first match or null when
    /// none is found.
    /// </summary>
    public DriverEntry? Find(string deviceId) =>
        Entries.FirstOrDefault(e => string.Equals(e.Device.Id, deviceId, StringComparison.Ordinal));
}
