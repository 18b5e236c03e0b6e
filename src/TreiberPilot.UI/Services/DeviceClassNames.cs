/*
 * Maps Windows device class names to German display names for grouping devices in the UI, with a
 * fallback so that every device gets a group heading.
 */
namespace TreiberPilot.UI.Services;

/// <summary>Deutsche Namen der Windows-Geräteklassen für Listen und Gruppen.</summary>
public static class DeviceClassNames
{
    /// <summary>
    /// The comparer ignores case, so "display", "Display" and "DISPLAY" all give "Grafikkarten";
    /// the map is never changed after it is built.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AudioEndpoint"] = "Audioeingänge und -ausgänge",
        ["Battery"] = "Akkus",
        ["Biometric"] = "Biometrische Geräte",
        ["Bluetooth"] = "Bluetooth",
        ["Camera"] = "Kameras",
        ["CDROM"] = "DVD/CD-ROM-Laufwerke",
        ["Computer"] = "Computer",
        ["DiskDrive"] = "Laufwerke",
        ["Display"] = "Grafikkarten",
        ["Firmware"] = "Firmware",
        ["HDC"] = "IDE ATA/ATAPI-Controller",
        ["HIDClass"] = "Eingabegeräte (HID)",
        ["Image"] = "Bildverarbeitungsgeräte",
        ["Keyboard"] = "Tastaturen",
        ["MEDIA"] = "Audio, Video und Gamecontroller",
        ["Monitor"] = "Monitore",
        ["Mouse"] = "Mäuse und andere Zeigegeräte",
        ["Net"] = "Netzwerkadapter",
        ["Ports"] = "Anschlüsse (COM & LPT)",
        ["Printer"] = "Drucker",
        ["PrintQueue"] = "Druckwarteschlangen",
        ["Processor"] = "Prozessoren",
        ["SCSIAdapter"] = "Speichercontroller",
        ["SecurityDevices"] = "Sicherheitsgeräte",
        ["SoftwareComponent"] = "Softwarekomponenten",
        ["SoftwareDevice"] = "Softwaregeräte",
        ["System"] = "Systemgeräte",
        ["USB"] = "USB-Controller",
        ["Volume"] = "Speichervolumes",
        ["WPD"] = "Tragbare Geräte",
    };

    /// <summary>A class without a German name keeps its Windows name; none at all reads "Sonstige Geräte".</summary>
    public static string GetDisplayName(string? deviceClass) =>
        string.IsNullOrWhiteSpace(deviceClass) ? "Sonstige Geräte" : Names.TryGetValue(deviceClass, out var name) ? name : deviceClass;
}
