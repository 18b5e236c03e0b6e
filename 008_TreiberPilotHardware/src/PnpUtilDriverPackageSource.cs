using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Hardware;

/// <summary>Liest die Treiberpakete im Windows-Treiberspeicher über <c>pnputil /enum-drivers</c>.</summary>
public sealed class PnpUtilDriverPackageSource : IDriverPackageSource
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    private readonly ILogger<PnpUtilDriverPackageSource> _logger;

    public PnpUtilDriverPackageSource(ILogger<PnpUtilDriverPackageSource> logger) => _logger = logger;

    public async Task<DriverPackageReadResult> ReadPackagesAsync(CancellationToken cancellationToken)
    {
        (int? ExitCode, string Output, bool TimedOut) run;
        try
        {
            run = await PnpUtil.RunAsync(["/enum-drivers"], Timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "pnputil /enum-drivers konnte nicht gestartet werden.");
            return DriverPackageReadResult.Unavailable("Der Windows-Treiberspeicher konnte nicht gelesen werden (pnputil.exe nicht startbar).");
        }

        if (run.TimedOut || run.ExitCode != 0)
        {
            _logger.LogWarning("pnputil /enum-drivers: Exitcode {Code}, Zeitüberschreitung {TimedOut}.", run.ExitCode, run.TimedOut);
            return DriverPackageReadResult.Unavailable("Der Windows-Treiberspeicher konnte nicht gelesen werden.");
        }

        var packages = Parse(run.Output);
        return new DriverPackageReadResult(true, packages, $"{packages.Count} Treiberpakete im Treiberspeicher.");
    }

    /// <summary>One package per "Published Name" line; lines before the first one are ignored.</summary>
    public static IReadOnlyList<DriverPackage> Parse(string output)
    {
        var packages = new List<DriverPackage>();
        DriverPackage? current = null;
        foreach (var (_, key, value) in PnpUtil.ParseLines(output))
        {
            if (key == "Published Name")
            {
                if (current is not null)
                {
                    packages.Add(current);
                }

                current = new DriverPackage { PublishedName = value };
                continue;
            }

            if (current is null)
            {
                continue;
            }

            var (date, version) = PnpUtil.ParseDriverVersion(value);
            current = key switch
            {
                "Original Name" => current with { OriginalName = value },
                "Provider Name" => current with { Provider = value },
                "Class Name" => current with { ClassName = value },
                "Class GUID" => current with { ClassGuid = Guid.TryParse(value, out var guid) ? guid : null },
                "Driver Version" => current with { DriverDate = date, Version = version },
                "Signer Name" => current with { SignerName = value.Length > 0 ? value : null },
                "Extension ID" => current with { IsExtension = true },
                _ => current,
            };
        }

        if (current is not null)
        {
            packages.Add(current);
        }

        return packages;
    }
}
