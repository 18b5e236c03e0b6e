/*
 * Installs a driver that Windows Update offers for one device and reports the outcome as an
 * InstallationResult. RunAsync validates the request and re-detects the device. It then asks
 * Windows Update again for the offer, backs up the current driver, requests a restore point,
 * downloads if needed and installs through the offer handle. Afterwards it detects the device
 * again and passes the before and after states to the static Evaluate, which decides the outcome
 * without any service calls. Step messages go both to a per-run install log and to the progress
 * callback, and every early exit goes through the local Fail, which writes the log and builds a
 * Failed result.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <inheritdoc cref="IWindowsUpdateInstallPipeline"/>
public sealed class WindowsUpdateInstallPipeline : IWindowsUpdateInstallPipeline
{
    private readonly IHardwareDetectionService _hardware;
    private readonly IWindowsUpdateDriverInstaller _windowsUpdate;
    private readonly IPnpUtilInstaller _pnpUtil;
    private readonly IRestorePointService _restorePoints;
    private readonly ServicePaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<WindowsUpdateInstallPipeline> _logger;

    public WindowsUpdateInstallPipeline(
        IHardwareDetectionService hardware,
        IWindowsUpdateDriverInstaller windowsUpdate,
        IPnpUtilInstaller pnpUtil,
        IRestorePointService restorePoints,
        ServicePaths paths,
        TimeProvider time,
        ILogger<WindowsUpdateInstallPipeline> logger)
    {
        _hardware = hardware;
        _windowsUpdate = windowsUpdate;
        _pnpUtil = pnpUtil;
        _restorePoints = restorePoints;
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// The order is deliberate: the offer checks and the driver backup all finish before Windows
    /// Update downloads or installs anything. A failed check therefore leaves the system untouched,
    /// and a failure after the backup can still name it.
    /// </summary>
    public async Task<InstallationResult> RunAsync(
        InstallWindowsUpdateRequest request,
        Func<string, Task> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);

        // This runs before InstallLog.Create, so the directory handed to it on the next line is
        // prepared first.
        _paths.EnsureDirectories();

        // The log is disposed when the method exits. Step and Fail both capture it, so every
        // return path writes to it before it is closed.
        using var log = InstallLog.Create(_paths.InstallLogs, request.DeviceName, _time.GetLocalNow());
        // Writes to the log first and then returns the progress task. Callers await it, so
        // messages reach the caller in the order of the steps.
        Task Step(string message) { log.Write(message); return progress(message); }

        log.Write($"Anfrage (Windows Update): Gerät „{request.DeviceName}“ ({request.DeviceInstanceId}), " +
                  $"Update {request.UpdateId} „{request.Title}“, Version {(string.IsNullOrEmpty(request.Version) ? "–" : request.Version)}");
        // The shared IPC validator is reused by wrapping the request in an envelope for the
        // Windows Update action. A non-null result is the problem text, and it fails before any
        // device detection, so the status stays Unknown.
        var problem = IpcRequestValidator.Validate(new IpcRequest(
            PipeProtocol.CurrentVersion, IpcActions.InstallWindowsUpdateDriver, null, request, null, null, null, null));
        if (problem is not null)
        {
            return Fail("Die Anfrage ist ungültig: " + problem);
        }

        await Step("Gerät wird geprüft …").ConfigureAwait(false);
        var device = await FindDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        // The check fails both when detection no longer lists the instance ID and when the device
        // is listed but not present.
        if (device is null || !device.IsPresent)
        {
            return Fail("Das Gerät ist nicht (mehr) angeschlossen.");
        }
        // The requested hardware ID must equal one of the device's hardware or compatible IDs,
        // ignoring case, so "pci\ven_x" matches "PCI\VEN_X".
        if (!device.HardwareIds.Concat(device.CompatibleIds)
              .Contains(request.HardwareId, StringComparer.OrdinalIgnoreCase))
        {
            return Fail("Die Hardware-ID des Angebots gehört nicht zu diesem Gerät.", device.Status);
        }

        // Declared before the try, so a failure after these steps still reports them.
        DriverBackupResult? backup = null;
        string? restoreMessage = null;
        try
        {
            await Step("Windows Update wird erneut nach dem Treiber gefragt … (das kann einige Minuten dauern)")
                .ConfigureAwait(false);
            // The handle is disposed on every path out of the try. A null handle means the search
            // found no matching offer.
            using var handle = await _windowsUpdate.FindAsync(request.UpdateId, cancellationToken).ConfigureAwait(false);
            if (handle is null)
            {
                return Fail("Windows Update bietet diesen Treiber nicht (mehr) an. Scanne erneut.", device.Status);
            }
            var offer = handle.Offer;
            log.Write($"  Gefunden: „{offer.Title}“ für {offer.HardwareId}, " +
                      $"Lizenz {(offer.EulaAccepted ? "ohne offene Bedingungen" : "VERLANGT ZUSTIMMUNG")}, " +
                      $"heruntergeladen {(offer.IsDownloaded ? "ja" : "nein")}");
            // This is a second check: the offer itself must target the requested ID, not merely
            // some ID the device has.
            if (!string.Equals(offer.HardwareId, request.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("Das Update von Windows Update gilt für eine andere Hardware-ID als angefragt.", device.Status);
            }
            // An offer with unaccepted license terms is refused before the backup, so nothing has
            // been changed yet.
            if (!offer.EulaAccepted)
            {
                return Fail("Dieses Update verlangt die Zustimmung zu Lizenzbedingungen. Installiere es bitte " +
                            "selbst über Einstellungen › Windows Update.", device.Status);
            }

            // If the backup fails, the run stops before the restore point and before Windows
            // Update changes anything, and the backup's exit code is passed on.
            backup = await DriverBackup.RunAsync(
                pnpUtil: _pnpUtil, paths: _paths, time: _time, device: device,
                deviceName: request.DeviceName, log: log, step: Step,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!backup.Succeeded)
            {
                return Fail(backup.Message, device.Status, backup.ExitCode);
            }

            await Step("Wiederherstellungspunkt wird angefordert …").ConfigureAwait(false);
            // The returned sentence is only logged and carried into later results. It is never
            // inspected, so the run goes on whatever it says.
            restoreMessage = _restorePoints.TryCreate(request.DeviceName + " (Windows Update)");
            log.Write("  " + restoreMessage);

            // The download step runs only when Windows Update reports the offer as not yet
            // downloaded.
            if (!offer.IsDownloaded)
            {
                await Step("Windows Update lädt den Treiber herunter …").ConfigureAwait(false);
                var download = await handle.DownloadAsync(cancellationToken).ConfigureAwait(false);
                // The HRESULT is shown as unsigned eight-digit hex, the same form that
                // WindowsUpdateErrors uses.
                log.Write($"  Download: Ergebnis {download.ResultCode}, HRESULT 0x{unchecked((uint)download.HResult):X8}");
                if (!download.IsSuccess)
                {
                    // Failures from here on carry the backup path, the backup message and the
                    // restore-point message, so the caller learns that a backup exists.
                    return Fail("Der Download über Windows Update ist fehlgeschlagen: " +
                                WindowsUpdateErrors.Describe(download.HResult),
                        device.Status, download.HResult, backup.BackupPath, backup.Message, restoreMessage);
                }
            }

            await Step("Windows Update installiert den Treiber … (das kann einige Minuten dauern)")
                .ConfigureAwait(false);
            // The install result is not checked here. Evaluate handles success and failure alike,
            // and the device is detected again even after a failed install.
            var install = await handle.InstallAsync(cancellationToken).ConfigureAwait(false);
            log.Write($"  Installation: Ergebnis {install.ResultCode}, " +
                      $"HRESULT 0x{unchecked((uint)install.HResult):X8}, Neustart {(install.RebootRequired ? "nötig" : "nicht nötig")}");

            await Step("Ergebnis wird überprüft …").ConfigureAwait(false);
            // This can be null if the device vanished, which Evaluate treats as status Unknown and
            // as no driver change.
            var after = await FindDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
            // Evaluate leaves LogPath and the backup fields empty, so they are filled in here from
            // the run's own state.
            var result = Evaluate(request, install, device, after) with
            {
                LogPath = log.Path,
                BackupPath = backup.BackupPath,
                BackupMessage = backup.Message,
                RestorePointMessage = restoreMessage,
            };
            log.Write($"ERGEBNIS: {result.Outcome} – {result.Message} " +
                      $"(Gerätestatus {result.DeviceStatusAfter}, Version {result.InstalledVersion ?? "–"}, Neustart {result.Restart})");
            _logger.LogInformation(
                "Windows-Update-Installation für {Device}: {Outcome} – {Message}",
                request.DeviceName, result.Outcome, result.Message);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and rethrown rather than turned into a Failed result; the
            // using still closes the log.
            log.Write("Abgebrochen.");
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            _logger.LogError(ex, "Windows Update meldet einen Fehler für {Device}.", request.DeviceName);
            // The backup may still be null if the exception came before the backup finished, hence
            // the null-conditional access.
            return Fail(WindowsUpdateErrors.Describe(ex.HResult), device.Status, ex.HResult,
                backup?.BackupPath, backup?.Message, restoreMessage);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only these exception types are caught here; any other exception propagates out of
            // the method.
            _logger.LogError(ex, "Windows-Update-Installation für {Device} fehlgeschlagen.", request.DeviceName);
            return Fail("Die Installation über Windows Update konnte nicht durchgeführt werden: " + ex.Message,
                device.Status, backup: backup?.BackupPath, backupMessage: backup?.Message, restoreMessage: restoreMessage);
        }

        // Always returns Failed with no restart required. The status defaults to Unknown for
        // failures that happen before the device is known.
        InstallationResult Fail(
            string message,
            DeviceStatus status = DeviceStatus.Unknown,
            int? exitCode = null,
            string? backup = null,
            string? backupMessage = null,
            string? restoreMessage = null)
        {
            log.Write("ABBRUCH/FEHLER: " + message);
            _logger.LogWarning(
                "Windows-Update-Installation für {Device} nicht erfolgreich: {Message}",
                request.DeviceName, message);
            return new InstallationResult(
                OperationOutcome.Failed, exitCode, RestartRequirement.NotRequired, status, log.Path, message,
                BackupPath: backup, BackupMessage: backupMessage, RestorePointMessage: restoreMessage);
        }
    }

    /// <summary>
    /// Bildet den Beleg der Installation und den Zustand desselben Geräts danach auf das Ergebnis ab -
    /// ohne Dienst, Windows-Update-Aufruf und Systemzustand, damit es geprüft werden kann.
    /// </summary>
    /// <remarks>
    /// Windows kann Erfolg melden, ohne dass der Treiber gewechselt hat.
    /// </remarks>
    internal static InstallationResult Evaluate(
        InstallWindowsUpdateRequest request,
        WindowsUpdateStepResult install,
        HardwareDevice before,
        HardwareDevice? after)
    {
        // Evaluate only reads its arguments, so every outcome can be traced from an install result
        // and two device snapshots.
        var restart = install.RebootRequired ? RestartRequirement.Required : RestartRequirement.NotRequired;
        var status = after?.Status ?? DeviceStatus.Unknown;
        var installedVersion = after?.DriverVersion;
        // The install HRESULT becomes the exit code, and LogPath stays null for the caller to set.
        InstallationResult Make(OperationOutcome outcome, string message, RestartRequirement restartRequirement) =>
            new(outcome, install.HResult, restartRequirement, status, null, message, installedVersion);

        // Requires a non-empty offered version, and both strings must parse as System.Version and
        // compare equal. For example, "1.2" against "1.2.0" is false, because the undefined build
        // component differs from 0.
        var versionMatches = !string.IsNullOrEmpty(request.Version)
            && System.Version.TryParse(installedVersion, out var installed)
            && System.Version.TryParse(request.Version, out var offered)
            && installed == offered;
        // Any change of INF name or driver version, ignoring case, counts as a change. A missing
        // after-snapshot counts as no change.
        var driverChanged = after is not null
            && (!string.Equals(after.InfName, before.InfName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(after.DriverVersion, before.DriverVersion, StringComparison.OrdinalIgnoreCase));
        var subject = installedVersion is null ? "Treiber" : "Treiber " + installedVersion;

        // A failed install is reported as Failed whatever the device now shows, with no restart
        // requested.
        if (!install.IsSuccess)
        {
            return Make(OperationOutcome.Failed,
                "Windows Update hat den Treiber nicht installiert: " +
                WindowsUpdateErrors.Describe(install.HResult),
                RestartRequirement.NotRequired);
        }
        // Either piece of evidence is enough: the offered version is active, or the driver differs
        // from before.
        if (versionMatches || driverChanged)
        {
            if (status is DeviceStatus.Working)
            {
                return Make(OperationOutcome.Succeeded,
                    restart == RestartRequirement.Required
                        ? subject + " über Windows Update installiert. Ein Neustart ist erforderlich, " +
                          "damit er vollständig aktiv wird."
                        : subject + " über Windows Update installiert. Das Gerät funktioniert.",
                    restart);
            }
            // With a reboot pending the error may clear after restart, so the outcome is
            // Unknown until the restart; otherwise the run has failed.
            if (status is DeviceStatus.Error or DeviceStatus.Disabled)
            {
                // The suffix appears only when the device reports an error code, formatted
                // invariantly, for example " (Code 28)".
                var code = after?.ErrorCode is { } c ? string.Create(CultureInfo.InvariantCulture, $" (Code {c})") : "";
                return restart == RestartRequirement.Required
                    ? Make(OperationOutcome.Unknown,
                        subject + " installiert, das Gerät meldet noch einen Fehler" + code +
                        ". Starte neu und scanne erneut.", restart)
                    : Make(OperationOutcome.Failed,
                        subject + " wurde installiert, aber das Gerät meldet einen Fehler" + code + ".",
                        restart);
            }
            // Any status other than Working, Error or Disabled leaves the outcome Unknown even
            // though the driver changed.
            return Make(OperationOutcome.Unknown,
                $"{subject} installiert; Gerätestatus: {status}. Bitte prüfe das Gerät.",
                restart);
        }

        // Der Treiber hat sich nicht so geändert, wie der Nutzer es beim Start bestätigt hat.
        if (restart == RestartRequirement.Required)
        {
            // No change was detected, but a pending reboot may still activate the new driver, so
            // the outcome is Unknown.
            return Make(OperationOutcome.Unknown,
                "Windows verlangt einen Neustart, bevor der neue Treiber bestätigt werden kann. " +
                "Starte neu und scanne erneut.",
                restart);
        }
        // Windows Update reported success, but there is no reboot and no change, so the run counts
        // as failed and names the version that is still active.
        return Make(OperationOutcome.Failed,
            "Windows Update meldet Erfolg, aber der Treiber dieses Geräts hat sich nicht geändert" +
            (installedVersion is null ? "." : " (aktive Version: " + installedVersion + ")."),
            RestartRequirement.NotRequired);
    }

    /// <summary>
    /// Runs a full device detection and picks the first device whose instance ID matches, ignoring
    /// case, or null if none does. RunAsync calls it once before and once after the install.
    /// </summary>
    private async Task<HardwareDevice?> FindDeviceAsync(string instanceId, CancellationToken cancellationToken)
    {
        var devices = await _hardware.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        return devices.FirstOrDefault(d => string.Equals(d.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
    }
}
