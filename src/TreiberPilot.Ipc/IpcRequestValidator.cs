/*
 * Checks an incoming request in a fixed order: an empty request or action, then the protocol
 * version, then the payload the action needs. It returns the first refusal text, or null. Path
 * fields must be fully qualified. Text fields must be non-blank, at most 1024 characters long and
 * free of control characters. Actions that the switch does not list pass without checks.
 */
namespace TreiberPilot.Ipc;

/// <summary>
/// Prüft eine Anfrage an den Dienst, bevor irgendetwas ausgeführt wird: Protokollversion und die
/// Angaben, die die Aktion braucht. Welche Aktionen erlaubt sind, entscheidet der Dienst selbst.
/// </summary>
public static class IpcRequestValidator
{
    /// <summary>
    /// Upper length bound shared by path and text fields.
    /// </summary>
    private const int MaxText = 1024;

    /// <summary>The refusal in German, or null when the request may run.</summary>
    public static string? Validate(IpcRequest request)
    {
        // Checked first, so the member accesses below cannot meet a null request.
        if (request is null || string.IsNullOrWhiteSpace(request.Action))
        {
            return "Die Anfrage ist leer.";
        }

        if (request.Version != PipeProtocol.CurrentVersion)
        {
            return $"Die Protokollversion {request.Version} wird nicht unterstützt.";
        }

        // For each branch, a missing payload is refused first; otherwise `??` returns the path
        // refusal before any text check. Example: an install with the relative path "pkg\a.inf" is
        // refused for its path, and its texts are never examined. For revert, the backup path is
        // optional and checked only when present. Enum.IsDefined rejects numeric tool values that
        // have no named member.
        return request.Action switch
        {
            IpcActions.InstallVerifiedPackage => request.Install is not { } install
                ? "Es fehlen die Angaben zum Paket."
                : Path(install.PackagePath, "Das Paket") ?? Texts(install.DeviceInstanceId, install.DeviceName, install.HardwareId, install.Version, install.Source),
            IpcActions.InstallWindowsUpdateDriver => request.WindowsUpdate is not { } update
                ? "Es fehlen die Angaben zum Windows-Update-Treiber."
                : !Guid.TryParse(update.UpdateId, out _)
                    ? "Die Update-ID ist ungültig."
                    : Texts(update.DeviceInstanceId, update.DeviceName, update.HardwareId),
            IpcActions.RestoreDriverBackup => request.Restore is not { } restore
                ? "Es fehlen die Angaben zur Sicherung."
                : Path(restore.BackupFolder, "Der Sicherungsordner") ?? Texts(restore.DeviceInstanceId, restore.DeviceName),
            IpcActions.RevertInstallation => request.Revert is not { } revert
                ? "Es fehlen die Angaben zur Installation."
                : (revert.BackupPath is null ? null : Path(revert.BackupPath, "Die Sicherung")) ?? Texts(revert.DeviceInstanceId, revert.DeviceName, revert.InstalledVersion),
            IpcActions.RunSystemTool => request.Tool is not { } tool || !Enum.IsDefined(tool.Tool)
                ? "Unbekanntes Systemwerkzeug."
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// "C:\x" passes, but "C:x" and "\x" fail because they depend on the current drive or
    /// directory.
    /// </summary>
    private static string? Path(string? path, string what) =>
        string.IsNullOrWhiteSpace(path) || path.Length > MaxText || !System.IO.Path.IsPathFullyQualified(path)
            ? $"{what} muss mit vollständigem Pfad angegeben sein."
            : null;

    /// <summary>
    /// The null test short-circuits before Length. Tabs and line breaks count as control characters
    /// and are refused too.
    /// </summary>
    private static string? Texts(params string?[] values) =>
        values.Any(v => string.IsNullOrWhiteSpace(v) || v.Length > MaxText || v.Any(char.IsControl))
            ? "Die Anfrage enthält leere oder ungültige Angaben."
            : null;
}
