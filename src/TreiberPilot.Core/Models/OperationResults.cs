/*
 * Immutable records carry the inputs for installing or restoring a driver and the outcome of an
 * installation, such as exit code, restart need and device status.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// The trailing members default to null, so a result can omit version, backup, restore point and
/// verification details.
/// </summary>
public sealed record InstallationResult(
    OperationOutcome Outcome,
    int? WindowsExitCode,
    RestartRequirement Restart,
    DeviceStatus DeviceStatusAfter,
    string? LogPath,
    string Message,
    string? InstalledVersion = null,
    string? BackupPath = null,
    string? BackupMessage = null,
    string? RestorePointMessage = null,
    PackageVerification? Verification = null);

/// <summary>
/// Pairs a package path with the target device and the chosen candidate.
/// </summary>
public sealed record InstallationRequest(
    string PackagePath,
    string DeviceInstanceId,
    string DeviceName,
    DriverCandidate Candidate);

public sealed record DriverRestoreRequest(
    string BackupFolder,
    string DeviceInstanceId,
    string DeviceName);
