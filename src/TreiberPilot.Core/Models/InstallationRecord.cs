/*
 * Holds the outcome of one driver installation attempt on one device as an immutable record.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// Only the device id and name, Outcome, Restart, Message and Date are non-nullable.
/// </summary>
public sealed record InstallationRecord(string DeviceInstanceId, string DeviceName, string? SourceName, string? HardwareId, string? OldVersion, string? OfferedVersion, string? InstalledVersion, OperationOutcome Outcome, RestartRequirement Restart, int? ExitCode, string Message, string? PackageSha256, string? BackupPath, string? BackupMessage, string? RestorePointMessage, string? LogPath, DateTimeOffset Date);
