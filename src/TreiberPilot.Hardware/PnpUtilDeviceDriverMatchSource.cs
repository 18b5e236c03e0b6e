using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Hardware;

/// <summary>
/// Liest über <c>pnputil /enum-devices /drivers</c>, welche Treiber im Treiberspeicher Windows
/// für jedes Gerät als passend kennt, samt Rang und installiertem Treiber.
/// </summary>
public sealed class PnpUtilDeviceDriverMatchSource : IDeviceDriverMatchSource
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);
    private readonly ILogger<PnpUtilDeviceDriverMatchSource> _logger;

    public PnpUtilDeviceDriverMatchSource(ILogger<PnpUtilDeviceDriverMatchSource> logger) => _logger = logger;

    public async Task<DeviceDriverMatchResult> ReadAsync(CancellationToken cancellationToken)
    {
        var (output, started) = await PnpUtil.ReadAsync(["/enum-devices", "/drivers"], Timeout, _logger, cancellationToken).ConfigureAwait(false);
        if (output is null)
        {
            return DeviceDriverMatchResult.Unavailable("Die passenden Treiber im Treiberspeicher konnten nicht ermittelt werden" + (started ? "." : " (pnputil.exe nicht startbar)."));
        }

        var byDevice = Parse(output);
        return new DeviceDriverMatchResult(true, byDevice, $"{byDevice.Count} Geräte mit Treibern im Treiberspeicher.");
    }

    /// <summary>
    /// A device starts with its instance ID after a blank line; its own driver is the INF among its
    /// values, and the value-less line opens its matching drivers, indented below. Each matching
    /// driver starts with its INF name, followed by the original name, provider and class; after
    /// its driver version come the signer, the matching device ID and the rank. The installed one
    /// is the device's own driver. Devices without matching drivers are left out.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<DriverCandidate>> Parse(string output)
    {
        var result = new Dictionary<string, IReadOnlyList<DriverCandidate>>(StringComparer.OrdinalIgnoreCase);
        string? device = null;
        string? installed = null;
        var drivers = new List<List<string>>();
        var newRecord = true;

        void Flush()
        {
            if (device is not null && drivers.Count > 0)
            {
                result[device] = drivers.Select(values => ToCandidate(values, installed)).ToList();
            }

            drivers = [];
            installed = null;
        }

        foreach (var (blank, depth, value) in PnpUtil.Lines(output))
        {
            if (blank)
            {
                newRecord = true;
                continue;
            }

            if (depth == 0 && newRecord)
            {
                Flush();
                device = value;
            }
            else if (depth == 0)
            {
                installed ??= PnpUtil.IsInf(value) ? value : null;
            }
            else if (PnpUtil.IsInf(value) && (drivers.Count == 0 || drivers[^1].Count >= 3))
            {
                drivers.Add([value]);
            }
            else if (drivers.Count > 0)
            {
                drivers[^1].Add(value);
            }

            newRecord = false;
        }

        Flush();
        return result;
    }

    private static DriverCandidate ToCandidate(IReadOnlyList<string> values, string? installed)
    {
        string? At(int index) => index >= 0 && index < values.Count && values[index].Length > 0 ? values[index] : null;
        var version = PnpUtil.DriverVersionIndex(values);
        var (date, number) = version < 0 ? (null, null) : PnpUtil.ParseDriverVersion(values[version]);
        var signer = version < 0 ? null : At(version + 1);
        return new DriverCandidate
        {
            Source = DriverCandidate.LocalDriverStoreSource,
            PublishedName = values[0],
            OriginalInfName = At(1),
            Manufacturer = At(2) ?? "",
            ClassName = At(3),
            DriverDate = date,
            Version = number ?? "",
            SignerName = signer,
            SignatureStatus = signer is null ? SignatureStatus.Unknown : SignatureStatus.Signed,
            HardwareId = (version < 0 ? null : At(version + 2)) ?? "",
            WindowsRank = int.TryParse(version < 0 ? null : At(version + 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rank) ? rank : null,
            IsInstalled = string.Equals(values[0], installed, StringComparison.OrdinalIgnoreCase),
            IsMatchedByWindows = true,
        };
    }
}
