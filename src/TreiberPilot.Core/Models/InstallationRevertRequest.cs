namespace TreiberPilot.Core.Models;

/// <summary>
/// Unlike InstallationRecord, the installed version is non-nullable here; without a backup the
/// revert falls back to Windows' own driver.
/// </summary>
public sealed record InstallationRevertRequest(string DeviceInstanceId, string DeviceName, string InstalledVersion, string? BackupPath);
