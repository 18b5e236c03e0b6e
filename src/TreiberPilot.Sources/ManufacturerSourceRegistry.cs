/*
 * Maps hardware devices and system manufacturer names to driver support sources. Vendor lookups go
 * through a fixed registry, which is searched in list order, and the first entry that matches
 * wins. The resolver pulls a four-digit hex vendor ID out of a device's hardware or compatible IDs
 * and looks it up in the registry. System names are matched against each entry's name list
 * instead. Either match is turned into metadata that carries a German user-facing explanation of
 * whether an automatic version lookup exists.
 */
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Sources;

public static class ManufacturerSourceRegistry
{
    /// <summary>
    /// Order matters: the Find methods return the first entry that matches, so an earlier entry
    /// shadows a later one with an overlapping ID or name.
    /// </summary>
    public static IReadOnlyList<ManufacturerEntry> All { get; } =
    [
        new("NVIDIA", new Uri("https://www.nvidia.com/de-de/drivers/"), ["10DE"], ["NVIDIA"], true),
        new("Intel", new Uri("https://www.intel.de/content/www/de/de/support/detect.html"), ["8086", "8087"], ["Intel"]),
        new("AMD", new Uri("https://www.amd.com/de/support/download/drivers.html"), ["1002", "1022"], ["Advanced Micro Devices"]),
        new("Realtek", new Uri("https://www.realtek.com/Download/Overview"), ["10EC", "0BDA"], ["Realtek"]),
        new("Qualcomm", new Uri("https://www.qualcomm.com/support"), ["168C", "17CB", "0CF3"], ["Qualcomm"]),
        new("Broadcom", new Uri("https://www.broadcom.com/support/download-search"), ["14E4", "0A5C"], ["Broadcom"]),
        new("MediaTek", new Uri("https://www.mediatek.com/"), ["14C3", "0E8D"], ["MediaTek"]),
        new("Lenovo", new Uri("https://pcsupport.lenovo.com/"), ["17EF"], ["Lenovo"]),
        new("HP", new Uri("https://support.hp.com/drivers"), ["103C"], ["HP", "Hewlett-Packard"]),
        new("Dell", new Uri("https://www.dell.com/support/home"), ["1028", "413C"], ["Dell"]),
        new("ASUS", new Uri("https://www.asus.com/de/support/download-center/"), ["1043", "0B05"], ["ASUS", "ASUSTeK"]),
        new("Acer", new Uri("https://www.acer.com/de-de/support"), ["1025"], ["Acer"]),
        new("MSI", new Uri("https://de.msi.com/support/download"), ["1462"], ["Micro-Star", "MSI"]),
        new("Gigabyte", new Uri("https://www.gigabyte.com/de/Support"), ["1458"], ["Gigabyte"]),
        new("Samsung", new Uri("https://www.samsung.com/de/support/"), ["144D", "04E8"], ["Samsung"])
    ];

    /// <summary>
    /// Blank input returns null, and other input is trimmed and compared case-insensitively against
    /// each entry's vendor IDs.
    /// </summary>
    public static ManufacturerEntry? FindByVendorId(string vendorId) =>
        string.IsNullOrWhiteSpace(vendorId)
            ? null
            : All.FirstOrDefault(manufacturer => manufacturer.VendorIds.Contains(vendorId.Trim(), StringComparer.OrdinalIgnoreCase));

    public static ManufacturerEntry? FindBySystemManufacturer(string? systemManufacturer)
    {
        if (string.IsNullOrWhiteSpace(systemManufacturer))
        {
            return null;
        }

        // Splitting into words lets short names match only as whole words, so "HP Inc." yields the
        // words "HP" and "Inc" and matches HP.
        var words = systemManufacturer.Split(new[] { ' ', ',', '.', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        // Names of three characters or fewer need an exact word match, which keeps them from
        // hitting inside longer words. Longer names such as "ASUSTeK" only need to appear anywhere
        // in the original string.
        return All.FirstOrDefault(manufacturer => manufacturer.SystemNames.Any(name =>
            name.Length <= 3
                ? words.Contains(name, StringComparer.OrdinalIgnoreCase)
                : systemManufacturer.Contains(name, StringComparison.OrdinalIgnoreCase)));
    }

    public static ManufacturerSourceMetadata ToMetadata(ManufacturerEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // One message says the current version is fetched with the user's consent for online
        // search, and the other points the user to the support page.
        var reason = entry.HasAutomaticLookup
            ? $"TreiberPilot fragt die aktuelle Version bei {entry.Name} ab (nur mit deiner Zustimmung zur Online-Suche)."
            : $"{entry.Name} bietet keine öffentliche Schnittstelle für eine automatische Versionsabfrage. Aktuelle Treiber findest du auf der offiziellen Supportseite.";
        return new ManufacturerSourceMetadata(entry.Name, entry.SupportUri, entry.HasAutomaticLookup, reason);
    }
}

public sealed partial class ManufacturerSourceResolver : IManufacturerSourceResolver
{
    public ManufacturerSourceMetadata? ResolveDevice(HardwareDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A device with no recognisable vendor ID yields null here and is never looked up.
        var vendorId = VendorId(device);
        var manufacturer = vendorId is null ? null : ManufacturerSourceRegistry.FindByVendorId(vendorId);
        return manufacturer is null ? null : ManufacturerSourceRegistry.ToMetadata(manufacturer);
    }

    public ManufacturerSourceMetadata? ResolveSystem(string? systemManufacturer)
    {
        var manufacturer = ManufacturerSourceRegistry.FindBySystemManufacturer(systemManufacturer);
        return manufacturer is null ? null : ManufacturerSourceRegistry.ToMetadata(manufacturer);
    }

    public static string? VendorId(HardwareDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Hardware IDs are checked before compatible IDs, and the first ID that matches decides
        // the result.
        foreach (var id in device.HardwareIds.Concat(device.CompatibleIds))
        {
            var match = VendorPattern().Match(id);
            if (match.Success)
            {
                // The result is upper-cased so it compares consistently with the registry, for
                // example "PCI\VEN_abcd&DEV_0001" gives "ABCD".
                return match.Groups["id"].Value.ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// Requires VEN_ or VID_ at the start or after a backslash or ampersand, followed by exactly
    /// four hex digits that end at an ampersand, a backslash or the end of the string.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:^|[\\&])(?:VEN|VID)_(?<id>[0-9A-Fa-f]{4})(?:&|\\|$)", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex VendorPattern();
}
