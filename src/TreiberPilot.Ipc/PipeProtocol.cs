using System.Text.Json;
using System.Text.Json.Serialization;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Ipc;

public sealed record RestoreBackupRequest(string BackupFolder, string DeviceInstanceId, string DeviceName);

public sealed record RevertInstallationRequest(string DeviceInstanceId, string DeviceName, string InstalledVersion, string? BackupPath);

public sealed record InstallWindowsUpdateRequest(string UpdateId, string DeviceInstanceId, string DeviceName, string HardwareId, string Version, string Title);

public sealed record InstallPackageRequest(string PackagePath, string DeviceInstanceId, string DeviceName, string Source, string Manufacturer, string Version, string VendorVersion, string HardwareId, string DownloadUri);

public sealed record SystemToolRequest(SystemTool Tool, bool RepairConfirmed);

/// <summary>
/// One request shape serves every action; Action is one of <see cref="IpcActions"/> and only the
/// payload that action uses is set.
/// </summary>
public sealed record IpcRequest(int Version, string Action, InstallPackageRequest? Install = null, InstallWindowsUpdateRequest? WindowsUpdate = null,
    RestoreBackupRequest? Restore = null, RevertInstallationRequest? Revert = null, SystemToolRequest? Tool = null, LicenseLease? License = null);

public static class IpcActions
{
    public const string Ping = "Ping";
    public const string GetStatus = "GetStatus";
    public const string ReadMinidumps = "ReadMinidumps";
    public const string RunSystemTool = "RunSystemTool";
    public const string InstallVerifiedPackage = "InstallVerifiedPackage";
    public const string InstallWindowsUpdateDriver = "InstallWindowsUpdateDriver";
    public const string RestoreDriverBackup = "RestoreDriverBackup";
    public const string RevertInstallation = "RevertInstallation";
}

/// <summary>
/// One reply shape serves every kind. Kind holds one of <see cref="IpcResponseTypes"/>, and the other
/// members default to null or false, so each reply fills only what its kind uses.
/// </summary>
public sealed record IpcResponse(string Kind, string? Stage = null, InstallationResult? InstallResult = null, string? Error = null, string? Version = null, bool Busy = false, MinidumpListResult? MinidumpResult = null, SystemToolResult? ToolResult = null);

public static class IpcResponseTypes
{
    public const string Progress = "Progress";
    public const string Result = "Result";
    public const string Status = "Status";
    public const string Error = "Error";
}

/// <summary>
/// The pipe between app and service: one JSON message per line, the request first, then the
/// service's answers until one that is not a progress message.
/// </summary>
public static class PipeProtocol
{
    public const string PipeName = "TreiberPilot.Service";

    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static async Task WriteAsync<T>(Stream pipe, T message, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        await pipe.WriteAsync(line, cancellationToken).ConfigureAwait(false);
        await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Null when the other side closed the pipe; a line that is no message throws JsonException.</summary>
    public static async Task<T?> ReadAsync<T>(Stream pipe, CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();
        var one = new byte[1];
        while (await pipe.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 1)
        {
            if (one[0] == (byte)'\n')
            {
                return JsonSerializer.Deserialize<T>(line.ToArray(), Json);
            }

            line.WriteByte(one[0]);
        }

        return line.Length == 0 ? default : throw new EndOfStreamException("Die Nachricht endet vorzeitig.");
    }
}
