using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Hardware;

/// <summary>
/// Grafikkarten mit ihren Treibern aus der Geräteerfassung und die Direct3D-Funktionsebene, die
/// Direct3D 12 auf diesem PC anbietet.
/// </summary>
public sealed partial class GamingInfoService : IGamingInfoService
{
    /// <summary>Offizielle Treiberseiten der GPU-Anbieter; Vendor entspricht <see cref="GpuInfo.Vendor"/>.</summary>
    public static IReadOnlyList<OfficialDriverPage> OfficialPages { get; } =
    [
        new("NVIDIA", "https://www.nvidia.com/de-de/drivers/"),
        new("AMD", "https://www.amd.com/de/support/download/drivers.html"),
        new("Intel", "https://www.intel.de/content/www/de/de/support/detect.html"),
    ];

    private static readonly IReadOnlyDictionary<string, string> Vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["10DE"] = "NVIDIA",
        ["1002"] = "AMD",
        ["8086"] = "Intel",
    };

    /// <summary>D3D_FEATURE_LEVEL values, highest first.</summary>
    private static readonly (int Level, string Name)[] FeatureLevels =
    [
        (0xc200, "12_2"), (0xc100, "12_1"), (0xc000, "12_0"), (0xb100, "11_1"), (0xb000, "11_0"),
    ];

    private static readonly Guid D3D12DeviceId = new("189819f1-1db6-4b57-be54-1821339b85f7");

    private readonly IHardwareInventoryService _inventory;
    private readonly ILogger<GamingInfoService> _logger;

    public GamingInfoService(IHardwareInventoryService inventory, ILogger<GamingInfoService> logger)
    {
        _inventory = inventory;
        _logger = logger;
    }

    public async Task<GamingInfo> GetAsync(CancellationToken cancellationToken)
    {
        var inventory = await _inventory.GetOrRefreshAsync(cancellationToken).ConfigureAwait(false);
        var gpus = inventory.PresentDevices
            .Where(d => string.Equals(d.DeviceClass, "Display", StringComparison.OrdinalIgnoreCase))
            .Select(ToGpu)
            .ToList();
        var notes = new List<string>();
        if (gpus.Count == 0)
        {
            notes.Add("Windows meldet keine Grafikkarte.");
        }

        return new GamingInfo(gpus, ReadDirect3D(), notes);
    }

    private static GpuInfo ToGpu(HardwareDevice device)
    {
        var vendorId = VendorIdPattern().Match(device.HardwareId ?? "") is { Success: true } match ? match.Groups[1].Value.ToUpperInvariant() : "";
        return new GpuInfo(
            device.DeviceName,
            Vendors.TryGetValue(vendorId, out var vendor) ? vendor : device.Manufacturer ?? "",
            vendorId,
            null,
            device.DriverVersion,
            device.DriverDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            device.DriverProvider ?? "",
            WddmVersion(device.DriverVersion),
            device.HardwareId ?? "");
    }

    /// <summary>
    /// The first part of a display driver's version names the WDDM version it implements, e.g.
    /// 31.0.15.4601 is WDDM 3.1. Parts below 20 predate WDDM 2.0 and give no answer.
    /// </summary>
    public static string? WddmVersion(string? driverVersion)
    {
        var first = driverVersion?.Split('.')[0];
        return int.TryParse(first, out var number) && number is >= 20 and < 100 ? $"WDDM {number / 10}.{number % 10}" : null;
    }

    private Direct3DInfo ReadDirect3D()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Direct3DInfo(null, null, null, "Direct3D lässt sich nur unter Windows prüfen.");
        }

        try
        {
            var riid = D3D12DeviceId;
            foreach (var (level, name) in FeatureLevels)
            {
                // With no output pointer, D3D12CreateDevice only tests support and returns S_FALSE.
                if (D3D12CreateDevice(0, level, ref riid, 0) >= 0)
                {
                    return new Direct3DInfo(name, true, level >= 0xc200 ? "6.5 oder höher" : "5.1 oder höher",
                        level >= 0xc100 ? "" : "Die Grafikkarte unterstützt nicht alle Funktionen aktueller Spiele.");
                }
            }

            return new Direct3DInfo(null, false, null, "Die Grafikkarte unterstützt Direct3D 12 nicht.");
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogWarning(exception, "Direct3D 12 ist nicht verfügbar.");
            return new Direct3DInfo(null, false, null, "Direct3D 12 ist auf diesem PC nicht verfügbar.");
        }
    }

    [DllImport("d3d12.dll")]
    private static extern int D3D12CreateDevice(nint adapter, int minimumFeatureLevel, ref Guid riid, nint device);

    [GeneratedRegex(@"VEN_([0-9A-Fa-f]{4})")]
    private static partial Regex VendorIdPattern();
}
