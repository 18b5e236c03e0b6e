/*
 * Carries out one driver install request inside the service. It validates the request, confirms
 * the device is still present and owns the offered hardware ID, and copies the package into a
 * fresh staging folder. It then re-verifies the package, exports a backup of the active driver,
 * requests a restore point, and installs through PnPUtil. Success is judged by the static
 * Evaluate, using the device state read again after installation. Each step goes to the InstallLog
 * and the progress callback, early failures return a Failed result through a local helper, and the
 * staging folder is removed in finally on every path.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Die Installation eines geprüften Treiberpakets – im Dienst ausgeführt, mit <c>LocalSystem</c>-Rechten.
/// </summary>
/// <remarks>
/// Ablauf (jeder Schritt wird im Protokoll festgehalten, ein Abbruch vorher installiert nichts):
/// <list type="number">
///   <item>Angebot und Gerät lesen; das Gerät muss weiterhin angeschlossen sein.</item>
///   <item>Paket in einen Staging-Ordner kopieren, der nur SYSTEM und Administratoren gehört.</item>
///   <item>Paket im Dienst erneut prüfen (Katalog, Signatur, Hardware-ID, INF lesen) – der App wird nicht geglaubt.</item>
///   <item>Backup des aktiven Treibers über PnPUtil exportieren (<see cref="DriverBackup"/>).</item>
///   <item>Wiederherstellungspunkt versuchen; ein Fehlschlag (z. B. wegen Cooldown) bricht die Installation nicht ab.</item>
///   <item>PnPUtil <c>/install</c> mit verpflichtender Zeitüberschreitung – nie automatische Updates.</item>
///   <item>Win32-Fehlercode bewerten (0, 259, 3010) und Ergebnis prüfen: Gerätestatus vor/nach, Version vor/nach.</item>
///   <item>Staging-Ordner entfernen.</item>
/// </list>
/// Dass ein neuer Treiber funktioniert, entscheidet der Gerätestatus und die Versionsanzeige nach der
/// Installation – ein Exitcode 0 allein ist dafür kein Beweis.
/// </remarks>
public sealed class DriverInstallPipeline : IDriverInstallPipeline
{
    private readonly IHardwareDetectionService _hardware;
    private readonly IDriverSecurityService _security;
    private readonly IPnpUtilInstaller _pnpUtil;
    private readonly IRestorePointService _restorePoints;
    private readonly ServicePaths _paths;
    /// <summary>
    /// Supplies the local time for the log file name and is handed on to the driver backup.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger<DriverInstallPipeline> _logger;

    public DriverInstallPipeline(
        IHardwareDetectionService hardware,
        IDriverSecurityService security,
        IPnpUtilInstaller pnpUtil,
        IRestorePointService restorePoints,
        ServicePaths paths,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<DriverInstallPipeline> logger)
    {
        _hardware = hardware;
        _security = security;
        _pnpUtil = pnpUtil;
        _restorePoints = restorePoints;
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Ends with OperationCanceledException on cancellation. IO, access and invalid-operation
    /// errors become a Failed result, and any other exception propagates to the caller.
    /// </summary>
    public async Task<InstallationResult> RunAsync(InstallPackageRequest request, Func<string, Task> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);

        // The directories must exist before the log is created in InstallLogs. The using
        // declaration keeps the log open through the catch and finally blocks below.
        _paths.EnsureDirectories();
        using var log = InstallLog.Create(_paths.InstallLogs, request.DeviceName, _time.GetLocalNow());

        // Writes to the log before awaiting progress, so the message is recorded even if the
        // callback throws.
        async Task Step(string message)
        {
            log.Write(message);
            await progress(message).ConfigureAwait(false);
        }

        // Used only where nothing has been installed yet, hence the fixed NotRequired restart. The
        // optional arguments let later failures still report backup and verification details.
        InstallationResult Fail(string message, DeviceStatus status = DeviceStatus.Unknown, int? exitCode = null, PackageVerification? verification = null, string? backup = null, string? backupMessage = null, string? restoreMessage = null)
        {
            log.Write("ABBRUCH/FEHLER: " + message);
            _logger.LogWarning("Installation für {Device} nicht erfolgreich: {Message}", request.DeviceName, message);
            return new InstallationResult(OperationOutcome.Failed, exitCode, RestartRequirement.NotRequired, status, log.Path, message,
                BackupPath: backup, BackupMessage: backupMessage, RestorePointMessage: restoreMessage, Verification: verification);
        }

        log.Write($"Anfrage: Gerät „{request.DeviceName}“ ({request.DeviceInstanceId}), Quelle {request.Source}, Version {request.Version}, Paket {request.PackagePath}");

        // Reuses the pipe validation by wrapping the request as an install action at the current
        // protocol version. A non-null return is the error text.
        var invalid = IpcRequestValidator.Validate(new IpcRequest(PipeProtocol.CurrentVersion, IpcActions.InstallVerifiedPackage, request));
        if (invalid is not null)
        {
            return Fail("Die Anfrage ist ungültig: " + invalid);
        }

        // A missing or relative address fails here. The parsed Uri becomes the source handed to
        // the verification service.
        if (!Uri.TryCreate(request.DownloadUri, UriKind.Absolute, out var sourceUri))
        {
            return Fail("Die Herkunftsadresse des Pakets fehlt – ohne sie ist keine erneute Prüfung möglich.");
        }

        await Step("Gerät wird geprüft …").ConfigureAwait(false);
        var device = await FindDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
        if (device is null || !device.IsPresent)
        {
            return Fail("Das Gerät ist nicht (mehr) angeschlossen.");
        }

        // The offered ID may match either a hardware ID or a compatible ID, ignoring case.
        var hardwareIds = device.HardwareIds.Concat(device.CompatibleIds);
        if (!hardwareIds.Contains(request.HardwareId, StringComparer.OrdinalIgnoreCase))
        {
            return Fail("Die Hardware-ID des Angebots gehört nicht zu diesem Gerät.", device.Status);
        }

        // A per-run GUID folder (32 hex digits, no dashes) keeps concurrent runs apart and
        // guarantees the copy target does not exist yet. It is declared outside try so finally can
        // delete it.
        var stagingDirectory = Path.Combine(_paths.Staging, Guid.NewGuid().ToString("N"));
        try
        {
            await Step("Paket wird in den geschützten Bereich des Dienstes kopiert …").ConfigureAwait(false);
            // Throws InvalidOperationException for a missing package or a reparse point; the catch
            // below turns that into a Failed result.
            var stagedPackage = CopyToStaging(request.PackagePath, stagingDirectory);

            // Die App darf ihre eigene Prüfung nicht übernehmen: Signatur, Katalog, PnP-Gültigkeit und
            // INF-Inhalt werden im Dienst noch einmal durchlaufen.
            await Step("Paket wird erneut geprüft (Signatur, Katalog, Hardware-ID, Inhalt) …").ConfigureAwait(false);
            var candidate = new DriverCandidate
            {
                Source = request.Source,
                Manufacturer = request.Manufacturer,
                Version = request.Version,
                VendorVersion = request.VendorVersion,
                HardwareId = request.HardwareId,
                DownloadUri = sourceUri,
            };
            // The "work" subfolder sits inside the staging folder, so anything the verification
            // extracts is deleted with it.
            var verification = await _security.VerifyAsync(stagedPackage, sourceUri, candidate, device, Path.Combine(stagingDirectory, "work"), cancellationToken).ConfigureAwait(false);
            // Every check is logged, whether it passed or not.
            foreach (var check in verification.Checks)
            {
                log.Write($"  Prüfung „{check.Name}“: {check.State} – {check.Details}");
            }
            if (!verification.IsTrusted)
            {
                // FirstFailure can be null even when the package is not trusted, which falls back
                // to the generic message.
                var failure = verification.FirstFailure;
                return Fail(failure is null
                        ? "Die erneute Prüfung im Dienst hat das Paket nicht freigegeben."
                        : "Die erneute Prüfung im Dienst ist fehlgeschlagen: " + failure.Name + " – " + failure.Details,
                    device.Status, verification: verification);
            }

            // PnPUtil is only ever given an INF located inside this run's staging folder, never a
            // path outside it.
            if (verification.InfPath is null || !ServicePaths.IsInside(verification.InfPath, stagingDirectory))
            {
                return Fail("Die Prüfung hat keine passende INF-Datei im geschützten Bereich gefunden.", device.Status, verification: verification);
            }

            // Backup des aktiven Treibers – die Grundlage für „Verwerfen“. Ohne Windows-Rückgabepunkt ist
            // dieser Export der einzige Weg zurück.
            var backup = await DriverBackup.RunAsync(_pnpUtil, _paths, _time, device, request.DeviceName, log, Step, cancellationToken).ConfigureAwait(false);
            // A failed backup stops the run before anything on the system has changed, and the
            // backup's exit code is passed on.
            if (!backup.Succeeded)
            {
                return Fail(backup.Message, device.Status, backup.ExitCode, verification);
            }
            var backupPath = backup.BackupPath;
            var backupMessage = backup.Message;

            await Step("Wiederherstellungspunkt wird angefordert …").ConfigureAwait(false);
            // Only a message comes back and it is never checked for success. It is logged and
            // carried in the result either way, matching the rule that a missing restore point
            // does not abort.
            var restoreMessage = _restorePoints.TryCreate(request.DeviceName + " " + request.Version);
            log.Write("  " + restoreMessage);

            await Step("Treiber wird installiert … (das kann einige Minuten dauern)").ConfigureAwait(false);
            var install = await _pnpUtil.AddAndInstallAsync(verification.InfPath, cancellationToken).ConfigureAwait(false);
            // An absent exit code is written as a dash.
            log.Write($"  add-driver /install: Exitcode {install.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–"}{(install.TimedOut ? " (Zeitüberschreitung)" : "")}");
            if (install.Output.Length > 0)
            {
                log.Write("  Ausgabe PnPUtil:" + Environment.NewLine + install.Output.Trim());
            }

            // A timeout yields Unknown rather than Failed, because the install may still be
            // running. The status is the one read before installing, and the backup path is kept
            // so the caller can still roll back.
            if (install.TimedOut)
            {
                return new InstallationResult(OperationOutcome.Unknown, null, RestartRequirement.Unknown, device.Status, log.Path,
                    "PnPUtil hat nicht rechtzeitig geantwortet. Die Installation läuft möglicherweise noch – scanne in einigen Minuten erneut.",
                    BackupPath: backupPath, BackupMessage: backupMessage, RestorePointMessage: restoreMessage, Verification: verification);
            }

            await Step("Ergebnis wird überprüft …").ConfigureAwait(false);
            // Rescans all devices; if the device has vanished, after is null and Evaluate reports
            // status Unknown.
            var after = await FindDeviceAsync(request.DeviceInstanceId, cancellationToken).ConfigureAwait(false);
            // Evaluate sets no log path and no backup or verification data, so the with-expression
            // fills them in.
            var result = Evaluate(request, install.ExitCode, after) with
            {
                LogPath = log.Path,
                BackupPath = backupPath,
                BackupMessage = backupMessage,
                RestorePointMessage = restoreMessage,
                Verification = verification,
            };

            log.Write($"ERGEBNIS: {result.Outcome} – {result.Message} (Gerätestatus {result.DeviceStatusAfter}, Version {result.InstalledVersion ?? "–"}, Neustart {result.Restart})");
            _logger.LogInformation("Installation für {Device}: {Outcome} – {Message}", request.DeviceName, result.Outcome, result.Message);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Logs and rethrows; finally still removes the staging folder.
            log.Write("Abgebrochen.");
            throw;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(ex, "Installation für {Device} fehlgeschlagen.", request.DeviceName);
            return Fail("Die Installation konnte nicht durchgeführt werden: " + ex.Message, device.Status);
        }
        finally
        {
            // Runs on every path, including the early returns inside try.
            TryDelete(stagingDirectory);
        }
    }

    /// <summary>
    /// Bewertet das Ergebnis – ohne Gerät, damit die Entscheidungsregeln direkt prüfbar sind.
    /// </summary>
    internal static InstallationResult Evaluate(InstallPackageRequest request, int? exitCode, HardwareDevice? after) =>
        Evaluate(request.Version, exitCode, after);

    /// <summary>
    /// Bewertung mit der erwarteten Version (vom Paket) statt der ganzen Anfrage.
    /// </summary>
    internal static InstallationResult Evaluate(string expectedVersion, int? exitCode, HardwareDevice? after)
    {
        // 3010 is the Win32 code for success with a reboot required.
        var restart = exitCode == 3010 ? RestartRequirement.Required : RestartRequirement.NotRequired;
        var status = after?.Status ?? DeviceStatus.Unknown;
        var installed = after?.DriverVersion;

        InstallationResult Make(OperationOutcome outcome, string message, RestartRequirement restartRequirement) => new(
            outcome, exitCode, restartRequirement, status, null, message, installed);

        // Both strings must parse as System.Version and be equal. "1.2" and "1.2.0" are not equal,
        // and non-numeric text such as "1.2a" never matches.
        var sameVersion =
            Version.TryParse(installed, out var installedVersion)
            && Version.TryParse(expectedVersion, out var expectedVersionNumber)
            && installedVersion == expectedVersionNumber;

        // A null exit code also lands here, since null matches none of the accepted values.
        if (exitCode is not (0 or 259 or 3010))
        {
            return Make(OperationOutcome.Failed, $"Windows hat die Installation abgelehnt (PnPUtil-Fehler {exitCode}).", RestartRequirement.NotRequired);
        }
        if (sameVersion)
        {
            if (status == DeviceStatus.Working)
            {
                return Make(OperationOutcome.Succeeded, restart == RestartRequirement.Required ? "Treiber " + installed + " installiert. Ein Neustart ist erforderlich, damit er vollständig aktiv wird." : "Treiber " + installed + " installiert. Das Gerät funktioniert.", restart);
            }
            if (status is DeviceStatus.Error or DeviceStatus.DriverMissing)
            {
                var code = after?.ErrorCode is { } error ? $" (Code {error})" : "";
                if (restart == RestartRequirement.Required)
                {
                    return Make(OperationOutcome.Unknown, $"Treiber {installed} installiert, das Gerät meldet noch einen Fehler{code}. Starte neu und scanne erneut.", restart);
                }
                return Make(OperationOutcome.Failed, $"Treiber {installed} wurde installiert, aber das Gerät meldet einen Fehler{code}.", restart);
            }
            // Any other status, such as Unknown, cannot confirm success, so the outcome stays
            // Unknown.
            return Make(OperationOutcome.Unknown, $"Treiber {installed} installiert; Gerätestatus: {status}. Bitte prüfe das Gerät.", restart);
        }
        // After a reboot request the old version may still be active, so a mismatch is not yet a
        // failure.
        if (exitCode == 3010)
        {
            return Make(OperationOutcome.Unknown, "Windows verlangt einen Neustart, bevor die neue Version bestätigt werden kann. Starte neu und scanne erneut.", restart);
        }
        // With exit 0 or 259 and a different or unreadable version, the new driver was not chosen
        // for this device.
        return Make(OperationOutcome.Failed,
            "Der Treiber wurde in den Treiberspeicher aufgenommen, aber Windows hat ihn für dieses Gerät nicht ausgewählt"
            + (installed is null ? "." : " (aktive Version: " + installed + ")."),
            RestartRequirement.NotRequired);
    }

    /// <summary>
    /// Runs a full detection scan on each call and returns the first device whose instance ID
    /// matches, ignoring case, or null.
    /// </summary>
    private async Task<HardwareDevice?> FindDeviceAsync(string instanceId, CancellationToken cancellationToken)
    {
        var devices = await _hardware.DetectDevicesAsync(cancellationToken).ConfigureAwait(false);
        return devices.FirstOrDefault(d => string.Equals(d.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the full path of the copied file. Refuses a file that is itself a reparse point or
    /// has one in any folder above it.
    /// </summary>
    internal static string CopyToStaging(string packagePath, string stagingDirectory)
    {
        var source = new FileInfo(packagePath);
        if (!source.Exists)
        {
            throw new InvalidOperationException("Das Paket wurde nicht gefunden.");
        }
        // Keine Verweise (Symlink/Junction) im Pfad: geprüft werden die Datei selbst und jeder Ordner darüber.
        if (source.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException("Das Paket ist ein Verweis (Reparse-Point) und wird nicht verwendet.");
        }
        for (var directory = source.Directory; directory is not null; directory = directory.Parent)
        {
            // The root, which has no parent, is left out of the reparse check.
            if (directory.Parent is not null && directory.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                throw new InvalidOperationException("Der Paketordner enthält einen Verweis (Reparse-Point) und wird nicht verwendet.");
            }
        }

        Directory.CreateDirectory(stagingDirectory);
        var target = Path.Combine(stagingDirectory, source.Name);
        // With overwrite false an existing target would throw IOException. The new GUID folder is
        // empty, so this only catches a clash.
        File.Copy(source.FullName, target, overwrite: false);
        return target;
    }

    /// <summary>
    /// Deletion errors are logged and swallowed, so cleanup in finally cannot replace the run's
    /// result or exception.
    /// </summary>
    private void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Staging-Ordner {Directory} konnte nicht gelöscht werden.", directory);
        }
    }
}
