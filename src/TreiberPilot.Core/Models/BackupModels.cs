namespace TreiberPilot.Core.Models;

using TreiberPilot.Core.Enums;

/// <summary>
/// Backup manifest <c>treiberpilot-sicherung.json</c>. Lives in its own folder;
/// the file pooling (copy to Driver Hub archive) works only off this manifest,
/// instead of guessing from the directory content.
/// </summary>
public sealed record DriverBackupManifest
{
    /// <summary>Manifest file name in the backup folder.</summary>
    public const string FileName = "treiberpilot-sicherung.json";

    /// <summary>Manifest format version (field <c>formatVersion</c>).</summary>
    public int FormatVersion { get; init; } = 1;

    /// <summary>Identifier of the creating tool.</summary>
    public string Tool { get; init; } = "TreiberPilot";

    /// <summary>Backup creation time (UTC).</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Source Windows build (version and architecture described separately).</summary>
    public string WindowsVersion { get; init; } = "";

    /// <summary>Source architecture (e.g. <c>amd64</c>).</summary>
    public string Architecture { get; init; } = "";

    /// <summary>Device display name.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>Device instance ID.</summary>
    public string DeviceInstanceId { get; init; } = "";

    /// <summary>Supported hardware IDs.</summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    /// <summary>Compatible IDs (fallback for driver match).</summary>
    public IReadOnlyList<string> CompatibleIds { get; init; } = [];

    /// <summary>Device class.</summary>
    public string DeviceClass { get; init; } = "";

    /// <summary>Driver provider (DriverProvider).</summary>
    public string Provider { get; init; } = "";

    /// <summary>Driver version.</summary>
    public string Version { get; init; } = "";

    /// <summary>Driver date as reported (may be empty).</summary>
    public DateTimeOffset? DriverDate { get; init; }

    /// <summary>Published INF name in the local driver store (key for re-export).</summary>
    public string PublishedInfName { get; init; } = "";

    /// <summary>Original INF name (informational only, may be empty).</summary>
    public string OriginalInfName { get; init; } = "";

    /// <summary>Security catalog file name (optional).</summary>
    public string CatalogFile { get; init; } = "";

    /// <summary>How the backup came about (e.g. <c>device-selection</c>).</summary>
    public string Source { get; init; } = "";

    /// <summary>Copied files with SHA256 and source path.</summary>
    public IReadOnlyList<BackupFileEntry> Files { get; init; } = [];
}

/// <summary>Result of backing up one device.</summary>
public sealed record BackupItemResult(
    string DeviceName,
    string? PublishedInfName,
    string Version,
    BackupItemState State,
    string Message,
    string? Folder,
    long Bytes = 0);

/// <summary>Summary of a backup run across all selected devices.</summary>
public sealed record BackupRunResult(
    OperationOutcome Outcome,
    string? SetDirectory,
    IReadOnlyList<BackupItemResult> Items,
    string Message)
{
    /// <summary>Backed-up device count.</summary>
    public int SucceededCount => Items.Count(i => i.State == BackupItemState.Succeeded);

    /// <summary>Failed device count.</summary>
    public int FailedCount => Items.Count(i => i.State == BackupItemState.Failed);
}

/// <summary>One progress step within a backup (stage + processed device count).</summary>
public sealed record BackupProgress(string Stage, int Done, int Total)
{
    /// <summary>Overall progress 0..1 (0 if Total is unknown).</summary>
    public double Fraction => Total > 0 ? (double)Done / Total : 0;
}
