/*
 * Plays a saved driver back onto one device, or undoes a driver installation, each as a logged run
 * that ends in an InstallationResult. Both public methods first create a Run through Start, which
 * opens an install log and forwards progress messages. Run.CheckAsync then validates the request
 * and reads the device; a non-null Refusal ends the method at once. Restoring copies the backup
 * into a fresh staging folder that is deleted on every exit. There it checks checksums, a matching
 * INF and a signed catalog, backs up the current driver and only then installs. Reverting removes
 * the OEM package that was installed, either at once or after InstallAsync has put the saved
 * driver back.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Backup;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;
using TreiberPilot.Security;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Spielt eine Treibersicherung wieder ein und macht eine Installation rückgängig – im Dienst, mit
/// Protokoll und Wiederherstellungspunkt.
/// </summary>
/// <remarks>
/// Einspielen: Sicherung in den geschützten Bereich kopieren, dort Prüfsummen, Hardware-ID und
/// Katalogsignatur prüfen, den aktuellen Treiber sichern, dann den gesicherten Treiber für die
/// Hardware-ID installieren. Rückgängig: nur wenn noch genau die installierte Version aktiv ist; mit
/// Sicherung wird zuerst der vorherige Treiber eingespielt und erst, wenn er nachweislich aktiv ist,
/// das neuere Paket aus dem Treiberspeicher entfernt; ohne Sicherung wird das Paket entfernt und
/// Windows nimmt wieder seinen eigenen Treiber.
/// </remarks>
public sealed class DriverRestorePipeline : IDriverRestorePipeline
{
    private readonly IHardwareDetectionService _hardware;
    private readonly IDriverSignatureVerifier _signatures;
    private readonly IPnpUtilInstaller _pnpUtil;
    private readonly IRestorePointService _restorePoints;
    private readonly ServicePaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<DriverRestorePipeline> _logger;

    public DriverRestorePipeline(IHardwareDetectionService hardware, IDriverSignatureVerifier signatures, IPnpUtilInstaller pnpUtil,
        IRestorePointService restorePoints, ServicePaths paths, TimeProvider time, ILogger<DriverRestorePipeline> logger)
    {
        _hardware = hardware;
        _signatures = signatures;
        _pnpUtil = pnpUtil;
        _restorePoints = restorePoints;
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    public async Task<InstallationResult> RestoreAsync(RestoreBackupRequest request, Func<string, Task> progress, CancellationToken cancellationToken)
    {
        // The run owns the log file; disposing it at the end of the method closes the log after
        // the final result has been written.
        using var run = Start(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RestoreDriverBackup, Restore: request), request.DeviceName, progress);
        var device = await run.CheckAsync(this, request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        if (run.Refusal is not null)
        {
            return run.Refusal;
        }

        // A new GUID name keeps this run from sharing a staging folder with any other run; the
        // finally block deletes it whatever the outcome.
        var staging = Path.Combine(_paths.Staging, Guid.NewGuid().ToString("N"));
        try
        {
            await run.Step("Sicherung wird in den geschützten Bereich des Dienstes kopiert …").ConfigureAwait(false);
            // Everything after this works on the copy, so later changes in the original folder
            // cannot alter what is checked and installed.
            Copy(request.BackupFolder, staging);
            await run.Step("Sicherung wird geprüft (Prüfsummen, Hardware-ID, Signatur) …").ConfigureAwait(false);
            // The checksum check reads the manifest that was copied along with the backup.
            var checks = new BackupVerification(await DriverBackupService.CheckAsync(staging, DriverBackupManifest.FileName, cancellationToken).ConfigureAwait(false));
            if (!checks.IsIntact)
            {
                return run.Fail("Die Sicherung ist nicht unversehrt: " + checks.FirstFailure?.Details, device!.Status);
            }

            // device is not null here, because a missing device already set Refusal in CheckAsync
            // and returned above.
            var inf = FindInf(staging, device!);
            if (inf is null)
            {
                return run.Fail("Die Sicherung enthält keinen Treiber für dieses Gerät.", device.Status);
            }

            // The catalog name from the INF is resolved in the INF's own folder; an INF that names
            // no catalog fails the next check with 'keine Katalogdatei'.
            var catalog = inf.Value.Info.CatalogFile is { } name ? Path.Combine(Path.GetDirectoryName(inf.Value.Path)!, name) : null;
            var signature = catalog is null ? null : _signatures.VerifyFile(catalog);
            // A null signature result also fails this check, so only a catalog reported as Signed
            // lets the run go on.
            if (signature?.Status != SignatureStatus.Signed)
            {
                return run.Fail("Der Treiberkatalog der Sicherung ist nicht gültig signiert: " + (signature?.Details ?? "keine Katalogdatei."), device.Status);
            }

            // The driver currently on the device is saved before anything is changed; if that
            // fails, the run stops with the backup's exit code and installs nothing.
            var backup = await DriverBackup.RunAsync(_pnpUtil, _paths, _time, device, request.DeviceName, run.Log, run.Step, cancellationToken).ConfigureAwait(false);
            if (!backup.Succeeded)
            {
                return run.Fail(backup.Message, device.Status, backup.ExitCode);
            }

            var result = await InstallAsync(run, inf.Value, device, request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
            // The install result is extended with where the safety backup was written and its
            // message.
            return result with { BackupPath = backup.BackupPath, BackupMessage = backup.Message };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // IO errors, access errors and the InvalidOperationException that Copy throws for
            // links all end here as failed results; the staging folder is still removed below.
            return run.Fail("Die Sicherung konnte nicht eingespielt werden: " + exception.Message, device!.Status);
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    public async Task<InstallationResult> RevertAsync(RevertInstallationRequest request, Func<string, Task> progress, CancellationToken cancellationToken)
    {
        using var run = Start(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.RevertInstallation, Revert: request), request.DeviceName, progress);
        var device = await run.CheckAsync(this, request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        if (run.Refusal is not null)
        {
            return run.Refusal;
        }

        // Only the driver this installation put on the device is removed; a later change is left alone.
        var installedInf = device!.InfName;
        // Example: the request says version 1.2.0 was installed, but the device now reports 1.3.0,
        // so nothing is removed. The INF must also be accepted by
        // PnpUtilInstaller.IsPublishedOemInf.
        if (!string.Equals(device.DriverVersion, request.InstalledVersion, StringComparison.OrdinalIgnoreCase) || !PnpUtilInstaller.IsPublishedOemInf(installedInf))
        {
            return run.Fail($"Auf dem Gerät ist nicht mehr Version {request.InstalledVersion} aktiv – es wird nichts geändert.", device.Status);
        }

        if (request.BackupPath is null)
        {
            run.RestorePoint = _restorePoints.TryCreate(request.DeviceName + " – Rückgängig");
            await run.Step($"Version {request.InstalledVersion} ({installedInf}) wird entfernt …").ConfigureAwait(false);
            // The delete is followed by a device rescan and a fresh read of the device, so the
            // result reflects the driver now in use.
            var removed = await _pnpUtil.DeleteDriverAsync(installedInf!, uninstall: true, cancellationToken).ConfigureAwait(false);
            await _pnpUtil.ScanDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
            var after = await FindDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
            // Success needs exit code 0 and a device no longer using the removed INF; a device
            // that has vanished also counts, since its InfName is then null.
            var gone = removed.ExitCode == 0 && !string.Equals(after?.InfName, installedInf, StringComparison.OrdinalIgnoreCase);
            return run.Done(new InstallationResult(gone ? OperationOutcome.Succeeded : OperationOutcome.Failed, removed.ExitCode,
                RestartRequirement.NotRequired, after?.Status ?? DeviceStatus.Unknown, "", gone
                    ? $"Version {request.InstalledVersion} entfernt; Windows nutzt wieder seinen eigenen Treiber ({after?.DriverVersion ?? "keiner"})."
                    : $"Version {request.InstalledVersion} konnte nicht entfernt werden.", after?.DriverVersion));
        }

        // A backup folder that no longer exists is treated like one without a matching INF.
        var inf = Directory.Exists(request.BackupPath) ? FindInf(request.BackupPath, device) : null;
        if (inf is null)
        {
            return run.Fail("Die Sicherung enthält keinen Treiber für dieses Gerät.", device.Status);
        }

        var result = await InstallAsync(run, inf.Value, device, request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        // If the earlier driver could not be installed, the newer package is kept in the driver
        // store and the message says so.
        if (result.Outcome != OperationOutcome.Succeeded)
        {
            return result with { Message = result.Message + $" Version {request.InstalledVersion} bleibt im Treiberspeicher." };
        }

        await run.Step($"Version {request.InstalledVersion} ({installedInf}) wird aus dem Treiberspeicher entfernt …").ConfigureAwait(false);
        // uninstall is false because the device already runs the restored driver; only the store
        // entry goes. A failed delete keeps the successful result and only adds a note.
        var delete = await _pnpUtil.DeleteDriverAsync(installedInf!, uninstall: false, cancellationToken).ConfigureAwait(false);
        run.Log.Write($"  delete-driver: Exitcode {delete.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–"}");
        return delete.ExitCode == 0 ? result : result with { Message = result.Message + $" {installedInf} konnte nicht aus dem Treiberspeicher entfernt werden." };
    }

    /// <summary>Requests a restore point, installs the INF for the device's hardware ID and checks the device afterwards.</summary>
    private async Task<InstallationResult> InstallAsync(Run run, (string Path, InfInfo Info) inf, HardwareDevice device, string instanceId,
        CancellationToken cancellationToken)
    {
        run.RestorePoint = _restorePoints.TryCreate(device.DeviceName + " " + inf.Info.Version);
        await run.Step($"Treiber {inf.Info.Version} wird eingespielt …").ConfigureAwait(false);
        // Takes the first device ID, hardware IDs before compatible IDs, that the INF lists in
        // upper case; FindInf returned this INF only because such an ID exists, so First finds
        // one.
        var hardwareId = device.HardwareIds.Concat(device.CompatibleIds).First(id => inf.Info.HardwareIds.Contains(id.ToUpperInvariant()));
        var install = await _pnpUtil.InstallForHardwareIdAsync(inf.Path, hardwareId, cancellationToken).ConfigureAwait(false);
        run.Log.Write($"  Installation für {hardwareId}: Exitcode {install.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–"}");
        await run.Step("Ergebnis wird überprüft …").ConfigureAwait(false);
        var after = await FindDeviceAsync(instanceId, cancellationToken).ConfigureAwait(false);
        // The INF's version, or an empty string when it has none, goes to
        // DriverInstallPipeline.Evaluate with the exit code and the device read afterwards.
        return run.Done(DriverInstallPipeline.Evaluate(inf.Info.Version ?? "", install.ExitCode, after));
    }

    private Run Start(IpcRequest request, string deviceName, Func<string, Task> progress)
    {
        // The directories must exist before InstallLog.Create writes the log file into
        // InstallLogs.
        _paths.EnsureDirectories();
        return new Run(request, InstallLog.Create(_paths.InstallLogs, deviceName, _time.GetLocalNow()), progress, _logger);
    }

    private (string Path, InfInfo Info)? FindInf(string folder, HardwareDevice device)
    {
        // IDs are upper-cased so they match the INF's IDs; the first INF in enumeration order that
        // shares any ID is taken, even if others also match.
        var ids = device.HardwareIds.Concat(device.CompatibleIds).Select(id => id.ToUpperInvariant()).ToHashSet();
        foreach (var path in Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories))
        {
            try
            {
                var info = InfReader.Read(path);
                if (info.HardwareIds.Overlaps(ids))
                {
                    return (path, info);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
            {
                // An unreadable INF is logged and skipped, so one damaged file does not stop the
                // search through the rest.
                _logger.LogWarning(exception, "INF-Datei {Path} nicht lesbar.", path);
            }
        }

        // Null when no INF matches, including for a folder with no INF at all.
        return null;
    }

    private async Task<HardwareDevice?> FindDeviceAsync(string instanceId, CancellationToken cancellationToken)
    {
        var devices = await _hardware.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        // Every call reads the full device list again; the instance ID is compared without regard
        // to case.
        return devices.FirstOrDefault(d => string.Equals(d.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Copies the folder's files, refusing links, so only what was checked gets installed.</summary>
    private static void Copy(string source, string target)
    {
        var root = new DirectoryInfo(source);
        // A missing root, or a root that is itself a reparse point, stops the copy before any file
        // is written.
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException("Der Sicherungsordner fehlt oder ist ein Verweis.");
        }

        foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            // Each file and its own folder are checked; a reparse point aborts with an exception
            // that RestoreAsync turns into a failure, and the partial copy is deleted there.
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Directory!.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidOperationException("Die Sicherung enthält Verweise und wird nicht eingespielt.");
            }

            // The relative path is kept so that an INF and its catalog stay in the same folder
            // layout they had in the backup.
            var destination = Path.Combine(target, Path.GetRelativePath(root.FullName, file.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // CopyTo does not overwrite; the target folder is new for each run, so no file is
            // there before.
            file.CopyTo(destination);
        }
    }

    /// <summary>One run: its log, its progress and how it ends.</summary>
    private sealed class Run(IpcRequest request, InstallLog log, Func<string, Task> progress, ILogger logger) : IDisposable
    {
        public InstallLog Log { get; } = log;

        /// <summary>
        /// Set only by CheckAsync; callers must test it before using the device it returns.
        /// </summary>
        public InstallationResult? Refusal { get; private set; }

        /// <summary>
        /// Set by the methods that request a restore point; Done copies it into every result,
        /// including failures.
        /// </summary>
        public string? RestorePoint { get; set; }

        /// <summary>
        /// Each step is written to the log first and then reported to the caller's progress
        /// callback.
        /// </summary>
        public async Task Step(string message)
        {
            Log.Write(message);
            await progress(message).ConfigureAwait(false);
        }

        /// <summary>Validates the request and reads the device; sets Refusal when the run may not go on.</summary>
        public async Task<HardwareDevice?> CheckAsync(DriverRestorePipeline pipeline, string instanceId, CancellationToken cancellationToken)
        {
            Log.Write($"Anfrage {request.Action}: {instanceId}");
            // Validation comes before the device lookup, so an invalid request never reaches
            // hardware detection.
            if (IpcRequestValidator.Validate(request) is { } invalid)
            {
                Refusal = Fail("Die Anfrage ist ungültig: " + invalid);
                return null;
            }

            await Step("Gerät wird geprüft …").ConfigureAwait(false);
            var device = await pipeline.FindDeviceAsync(instanceId, cancellationToken).ConfigureAwait(false);
            // A device that is missing or not present sets Refusal; it is still returned, but
            // callers stop as soon as they see the Refusal.
            if (device is null || !device.IsPresent)
            {
                Refusal = Fail("Das Gerät ist nicht (mehr) angeschlossen.");
            }

            return device;
        }

        /// <summary>
        /// Failures default to an unknown device status and no exit code, and never ask for a
        /// restart.
        /// </summary>
        public InstallationResult Fail(string message, DeviceStatus status = DeviceStatus.Unknown, int? exitCode = null) =>
            Done(new InstallationResult(OperationOutcome.Failed, exitCode, RestartRequirement.NotRequired, status, "", message));

        public InstallationResult Done(InstallationResult result)
        {
            Log.Write($"ERGEBNIS: {result.Outcome} – {result.Message}");
            logger.LogInformation("{Action}: {Outcome} – {Message}", request.Action, result.Outcome, result.Message);
            // Every result, whether success or failure, leaves through here, so each carries the
            // log path (empty when the log has none) and the restore point message, which stays
            // null until one was requested.
            return result with { LogPath = Log.Path ?? "", RestorePointMessage = RestorePoint };
        }

        public void Dispose() => Log.Dispose();
    }
}
