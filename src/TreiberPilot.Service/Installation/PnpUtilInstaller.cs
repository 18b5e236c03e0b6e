using System.Runtime.InteropServices;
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
    /// Installs the package on every device with this hardware ID even when Windows ranks another
    /// driver higher, as a restore needs (UpdateDriverForPlugAndPlayDevices, which pnputil has no
    /// switch for). Off Windows the pnputil program on PATH adds and installs the package.
    /// </summary>
    public async Task<PnpUtilResult> InstallForHardwareIdAsync(string infPath, string hardwareId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Treiber {Inf} wird für {HardwareId} installiert.", infPath, hardwareId);
        if (!OperatingSystem.IsWindows())
        {
            return await AddAndInstallAsync(infPath, cancellationToken).ConfigureAwait(false);
        }

        return await Task.Run(() =>
        {
            const int installFlagForce = 0x1;
            if (UpdateDriverForPlugAndPlayDevicesW(0, hardwareId, infPath, installFlagForce, out var reboot))
            {
                return new PnpUtilResult(reboot ? 3010 : 0, "", false);
            }

            var error = Marshal.GetLastPInvokeError();
            return new PnpUtilResult(error, new System.ComponentModel.Win32Exception(error).Message, false);
        }, cancellationToken).ConfigureAwait(false);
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

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(nint hwndParent, string hardwareId, string fullInfPath, int installFlags,
        [MarshalAs(UnmanagedType.Bool)] out bool rebootRequired);

    [GeneratedRegex(@"^oem\d+\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OemInf();
}
