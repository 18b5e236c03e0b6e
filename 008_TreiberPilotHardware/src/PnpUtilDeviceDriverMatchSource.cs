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
        (int? ExitCode, string Output, bool TimedOut) run;
        try
        {
            run = await PnpUtil.RunAsync(["/enum-devices", "/drivers"], Timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "pnputil /enum-devices konnte nicht gestartet werden.");
            return DeviceDriverMatchResult.Unavailable("Die passenden Treiber im Treiberspeicher konnten nicht ermittelt werden (pnputil.exe nicht startbar).");
        }

        if (run.TimedOut || run.ExitCode != 0)
        {
            _logger.LogWarning("pnputil /enum-devices: Exitcode {Code}, Zeitüberschreitung {TimedOut}.", run.ExitCode, run.TimedOut);
            return DeviceDriverMatchResult.Unavailable("Die passenden Treiber im Treiberspeicher konnten nicht ermittelt werden.");
        }

        var byDevice = Parse(run.Output);
        return new DeviceDriverMatchResult(true, byDevice, $"{byDevice.Count} Geräte mit Treibern im Treiberspeicher.");
    }

    /// <summary>
    /// Devices start at "Instance ID"; each "Driver Name" below "Matching Drivers" starts a
    /// candidate. Devices without matching drivers are left out.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<DriverCandidate>> Parse(string output)
    {
        var result = new Dictionary<string, IReadOnlyList<DriverCandidate>>(StringComparer.OrdinalIgnoreCase);
        string? device = null;
        var candidates = new List<DriverCandidate>();
        DriverCandidate? current = null;
        var inMatches = false;

        void Flush()
        {
            if (current is not null)
            {
                candidates.Add(current);
                current = null;
            }

            if (device is not null && candidates.Count > 0)
            {
                result[device] = candidates.ToList();
            }

            candidates.Clear();
        }

        foreach (var (_, key, value) in PnpUtil.ParseLines(output))
        {
            if (key == "Instance ID")
            {
                Flush();
                device = value;
                inMatches = false;
                continue;
            }

            if (key == "Matching Drivers")
            {
                inMatches = true;
                continue;
            }

            if (!inMatches)
            {
                continue;
            }

            if (key == "Driver Name")
            {
                if (current is not null)
                {
                    candidates.Add(current);
                }

                current = new DriverCandidate
                {
                    Source = DriverCandidate.LocalDriverStoreSource,
                    PublishedName = value,
                    IsMatchedByWindows = true,
                };
                continue;
            }

            if (current is null)
            {
                continue;
            }

            var (date, version) = PnpUtil.ParseDriverVersion(value);
            current = key switch
            {
                "Original Name" => current with { OriginalInfName = value },
                "Provider Name" => current with { Manufacturer = value },
                "Class Name" => current with { ClassName = value },
                "Driver Version" => current with { DriverDate = date, Version = version ?? "" },
                "Signer Name" => current with
                {
                    SignerName = value.Length > 0 ? value : null,
                    SignatureStatus = value.Length > 0 ? SignatureStatus.Signed : SignatureStatus.Unknown,
                },
                "Matching Device ID" => current with { HardwareId = value },
                "Driver Rank" => current with
                {
                    WindowsRank = int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rank) ? rank : null,
                },
                "Driver Status" => current with { IsInstalled = value.Contains("Installed", StringComparison.OrdinalIgnoreCase) },
                _ => current,
            };
        }

        Flush();
        return result;
    }
}
