using System.Text.Json;
using System.Text.Json.Serialization;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Ipc;

public sealed record RestoreBackupRequest(string BackupFolder, string DeviceInstanceId, string DeviceName);

public sealed record RevertInstallationRequest(string DeviceInstanceId, string DeviceName, string InstalledVersion, string BackupPath);

public sealed record InstallWindowsUpdateRequest(string UpdateId, string DeviceInstanceId, string DeviceName, string HardwareId, string Version, string Title);

public sealed record InstallPackageRequest(string PackagePath, string DeviceInstanceId, string DeviceName, string Source, string Manufacturer, string Version, string VendorVersion, string HardwareId, string DownloadUri);

/// <summary>
/// One reply shape serves every kind. Kind holds one of the constants below, and the other members
/// default to null or false, so each reply fills only what its kind uses.
/// </summary>
public sealed record IpcResponse(string Kind, string? Stage = null, InstallationResult? Result = null, string? Error = null, string? ServiceVersion = null, bool Busy = false, MinidumpListResult? Minidumps = null, SystemToolResult? ToolResult = null)
{
    public const string ProgressKind = "Progress";
    public const string ResultKind = "Result";
    public const string StatusKind = "Status";
    public const string ErrorKind = "Error";
}
