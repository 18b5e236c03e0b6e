using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TreiberPilot.Hardware;

namespace TreiberPilot.Service.Installation;

/// <summary>Was ein pnputil-Aufruf ergeben hat; ohne Exitcode, wenn er abgebrochen wurde.</summary>
public sealed record PnpUtilResult(int? ExitCode, string Output, bool TimedOut);

/// <summary>Führt die pnputil-Aufrufe des Dienstes aus, jeden mit einer festen Zeitgrenze.</summary>
public sealed partial class PnpUtilInstaller : IPnpUtilInstaller
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    private readonly ILogger<PnpUtilInstaller> _logger;

    public PnpUtilInstaller(ILogger<PnpUtilInstaller> logger) => _logger = logger;

    /// <summary>A driver package Windows published into its store: oem followed by a number, e.g. oem12.inf.</summary>
    public static bool IsPublishedOemInf(string? infName) => infName is not null && OemInf().IsMatch(infName);

    public Task<PnpUtilResult> AddAndInstallAsync(string infPath, CancellationToken cancellationToken) =>
        RunAsync(cancellationToken, "/add-driver", infPath, "/install");

    public Task<PnpUtilResult> ExportDriverAsync(string publishedInfName, string targetDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);
        return RunAsync(cancellationToken, "/export-driver", publishedInfName, targetDirectory);
    }

    /// <summary>
    /// pnputil has no switch for one hardware ID: the package is installed on the devices it
    /// matches, which the caller has limited to the one device by removing the newer package first.
    /// </summary>
    public Task<PnpUtilResult> InstallForHardwareIdAsync(string infPath, string hardwareId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Treiber {Inf} wird für {HardwareId} installiert.", infPath, hardwareId);
        return AddAndInstallAsync(infPath, cancellationToken);
    }

    public Task<PnpUtilResult> DeleteDriverAsync(string publishedInfName, bool uninstall, CancellationToken cancellationToken) =>
        uninstall
            ? RunAsync(cancellationToken, "/delete-driver", publishedInfName, "/uninstall")
            : RunAsync(cancellationToken, "/delete-driver", publishedInfName);

    public Task<PnpUtilResult> ScanDeviceAsync(string deviceInstanceId, CancellationToken cancellationToken) =>
        RunAsync(cancellationToken, "/scan-devices", "/instanceid", deviceInstanceId);

    private async Task<PnpUtilResult> RunAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        try
        {
            var (exitCode, output, timedOut) = await PnpUtil.RunAsync(arguments, Timeout, cancellationToken).ConfigureAwait(false);
            return new PnpUtilResult(exitCode, output, timedOut);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogError(exception, "pnputil {Command} konnte nicht gestartet werden.", arguments[0]);
            return new PnpUtilResult(null, exception.Message, false);
        }
    }

    [GeneratedRegex(@"^oem\d+\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OemInf();
}
