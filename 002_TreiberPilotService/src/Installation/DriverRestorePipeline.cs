using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;
using TreiberPilot.Security;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Spielt eine Treibersicherung wieder ein und macht eine Installation rückgängig. Windows setzt
/// einen älteren Treiber nur ein, wenn der neuere nicht mehr im Treiberspeicher liegt; beim
/// Rückgängigmachen wird der installierte Treiber deshalb zuerst entfernt.
/// </summary>
public sealed class DriverRestorePipeline : IDriverRestorePipeline
{
    private readonly IHardwareDetectionService _hardware;
    private readonly IPnpUtilInstaller _pnpUtil;
    private readonly IRestorePointService _restorePoints;
    private readonly ServicePaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<DriverRestorePipeline> _logger;

    public DriverRestorePipeline(IHardwareDetectionService hardware, IPnpUtilInstaller pnpUtil, IRestorePointService restorePoints,
        ServicePaths paths, TimeProvider time, ILogger<DriverRestorePipeline> logger)
    {
        _hardware = hardware;
        _pnpUtil = pnpUtil;
        _restorePoints = restorePoints;
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    public Task<InstallationResult> RestoreAsync(RestoreBackupRequest request, Func<string, Task> progress, CancellationToken cancellationToken) =>
        RunAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RestoreDriverBackup, Restore: request), request.DeviceInstanceId,
            request.DeviceName, request.BackupFolder, null, progress, cancellationToken);

    public Task<InstallationResult> RevertAsync(RevertInstallationRequest request, Func<string, Task> progress, CancellationToken cancellationToken) =>
        RunAsync(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RevertInstallation, Revert: request), request.DeviceInstanceId,
            request.DeviceName, request.BackupPath, request.InstalledVersion, progress, cancellationToken);

    /// <param name="installedVersion">Set for a revert: the version the installation put on the device, which is removed first.</param>
    private async Task<InstallationResult> RunAsync(IpcRequest ipc, string instanceId, string deviceName, string backupFolder,
        string? installedVersion, Func<string, Task> progress, CancellationToken cancellationToken)
    {
        _paths.EnsureDirectories();
        using var log = InstallLog.Create(_paths.InstallLogs, deviceName, _time.GetLocalNow());
        async Task Step(string message)
        {
            log.Write(message);
            await progress(message).ConfigureAwait(false);
        }

        InstallationResult Fail(string message, DeviceStatus status = DeviceStatus.Unknown, int? exitCode = null, string? restoreMessage = null)
        {
            log.Write("ABBRUCH/FEHLER: " + message);
            _logger.LogWarning("Wiederherstellung für {Device} nicht erfolgreich: {Message}", deviceName, message);
            return new InstallationResult(OperationOutcome.Failed, exitCode, RestartRequirement.NotRequired, status, log.Path ?? "", message,
                BackupPath: backupFolder, RestorePointMessage: restoreMessage);
        }

        log.Write($"Anfrage {ipc.Action}: Gerät „{deviceName}“ ({instanceId}), Sicherung {backupFolder}");
        if (IpcRequestValidator.Validate(ipc) is { } invalid)
        {
            return Fail("Die Anfrage ist ungültig: " + invalid);
        }

        await Step("Gerät wird geprüft …").ConfigureAwait(false);
        var device = await FindDeviceAsync(instanceId, cancellationToken).ConfigureAwait(false);
        if (device is null || !device.IsPresent)
        {
            return Fail("Das Gerät ist nicht (mehr) angeschlossen.");
        }

        await Step("Sicherung wird gelesen …").ConfigureAwait(false);
        var ids = device.HardwareIds.Concat(device.CompatibleIds).Select(id => id.ToUpperInvariant()).ToHashSet();
        var inf = Directory.Exists(backupFolder)
            ? Directory.EnumerateFiles(backupFolder, "*.inf", SearchOption.AllDirectories)
                .Select(path => (Path: path, Info: TryRead(path)))
                .FirstOrDefault(i => i.Info is not null && i.Info.HardwareIds.Overlaps(ids))
            : default;
        if (inf.Info is null)
        {
            return Fail("Die Sicherung enthält keinen Treiber für dieses Gerät.", device.Status);
        }

        if (installedVersion is not null)
        {
            // Only the driver this installation put on the device is removed; a later change is left alone.
            if (!string.Equals(device.DriverVersion, installedVersion, StringComparison.OrdinalIgnoreCase) || !PnpUtilInstaller.IsPublishedOemInf(device.InfName))
            {
                return Fail($"Auf dem Gerät ist nicht mehr Version {installedVersion} installiert – es wird nichts geändert.", device.Status);
            }
        }

        var restoreMessage = _restorePoints.TryCreate(deviceName + " – Wiederherstellung");
        log.Write("  " + restoreMessage);
        if (installedVersion is not null)
        {
            await Step($"Installierter Treiber {device.InfName} wird entfernt …").ConfigureAwait(false);
            var delete = await _pnpUtil.DeleteDriverAsync(device.InfName!, uninstall: true, cancellationToken).ConfigureAwait(false);
            log.Write($"  delete-driver: Exitcode {delete.ExitCode?.ToString() ?? "–"}");
            if (delete.TimedOut || delete.ExitCode is not (0 or 3010))
            {
                return Fail("Der installierte Treiber konnte nicht entfernt werden.", device.Status, delete.ExitCode, restoreMessage);
            }
        }

        await Step($"Gesicherter Treiber {inf.Info.Version} wird eingespielt …").ConfigureAwait(false);
        var install = await _pnpUtil.InstallForHardwareIdAsync(inf.Path, device.HardwareId ?? ids.First(), cancellationToken).ConfigureAwait(false);
        log.Write($"  add-driver /install: Exitcode {install.ExitCode?.ToString() ?? "–"}");
        await _pnpUtil.ScanDeviceAsync(instanceId, cancellationToken).ConfigureAwait(false);

        await Step("Ergebnis wird überprüft …").ConfigureAwait(false);
        var after = await FindDeviceAsync(instanceId, cancellationToken).ConfigureAwait(false);
        var result = DriverInstallPipeline.Evaluate(inf.Info.Version ?? "", install.ExitCode, after) with
        {
            LogPath = log.Path ?? "",
            BackupPath = backupFolder,
            RestorePointMessage = restoreMessage,
        };
        log.Write($"ERGEBNIS: {result.Outcome} – {result.Message}");
        return result;
    }

    private async Task<HardwareDevice?> FindDeviceAsync(string instanceId, CancellationToken cancellationToken)
    {
        var devices = await _hardware.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        return devices.FirstOrDefault(d => string.Equals(d.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
    }

    private InfInfo? TryRead(string path)
    {
        try
        {
            return InfReader.Read(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            _logger.LogWarning(exception, "INF-Datei {Path} nicht lesbar.", path);
            return null;
        }
    }
}
