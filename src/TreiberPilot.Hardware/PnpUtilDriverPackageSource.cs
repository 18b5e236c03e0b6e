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
        var (output, started) = await PnpUtil.ReadAsync(["/enum-drivers"], Timeout, _logger, cancellationToken).ConfigureAwait(false);
        if (output is null)
        {
            return DriverPackageReadResult.Unavailable("Der Windows-Treiberspeicher konnte nicht gelesen werden" + (started ? "." : " (pnputil.exe nicht startbar)."));
        }

        var packages = Parse(output);
        return new DriverPackageReadResult(true, packages, $"{packages.Count} Treiberpakete im Treiberspeicher.");
    }

    /// <summary>
    /// One package per record: published name, original name, provider and class come first; the
    /// class GUID is the first GUID, a second one is the extension ID; the signer follows the
    /// driver version. Records not starting with a published name (oemN.inf) are skipped.
    /// </summary>
    public static IReadOnlyList<DriverPackage> Parse(string output)
    {
        var packages = new List<DriverPackage>();
        foreach (var values in PnpUtil.Records(output))
        {
            if (!PnpUtil.IsInf(values[0]) || values.Count < 4)
            {
                continue;
            }

            var guids = values.Select(PnpUtil.AsGuid).OfType<Guid>().ToList();
            var version = PnpUtil.DriverVersionIndex(values);
            var (date, number) = version < 0 ? (null, null) : PnpUtil.ParseDriverVersion(values[version]);
            var signer = version >= 0 && version + 1 < values.Count ? values[version + 1] : "";
            packages.Add(new DriverPackage
            {
                PublishedName = values[0],
                OriginalName = values[1],
                Provider = values[2],
                ClassName = values[3],
                ClassGuid = guids.Count > 0 ? guids[0] : null,
                IsExtension = guids.Count > 1,
                DriverDate = date,
                Version = number,
                SignerName = signer.Length > 0 ? signer : null,
            });
        }

        return packages;
    }
}
