namespace TreiberPilot.Core.Models;

/// <summary>
/// Unlike InstallationRecord, installed version and backup path are non-nullable here.
/// </summary>
public sealed record InstallationRevertRequest(string DeviceInstanceId, string DeviceName, string InstalledVersion, string BackupPath);
