/*
 * Immutable records describe driver packages moved between machines offline: each transfer item
 * carries a file's name, size, SHA-256 hash, device identity and driver metadata, and can be
 * turned into a driver candidate. Other records pair a folder with its manifest, report the result
 * of importing one item, and report the result of a download.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

public sealed record OfflineTransferItem
{
    public string File { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    public string DeviceInstanceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Source { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Version { get; init; } = "";
    public string? VendorVersion { get; init; }
    public string? Title { get; init; }
    public string HardwareId { get; init; } = "";
    public Uri? DownloadUri { get; init; }

    /// <summary>
    /// Builds a new candidate from the driver metadata and hash only; File, Size, DeviceInstanceId
    /// and DeviceName are not carried over.
    /// </summary>
    public DriverCandidate ToCandidate() => new()
    {
        Source = Source,
        Manufacturer = Manufacturer,
        Version = Version,
        VendorVersion = VendorVersion,
        Title = Title,
        HardwareId = HardwareId,
        DownloadUri = DownloadUri,
        Sha256 = Sha256
    };
}

public sealed record OfflineTransferEntry(string Folder, OfflineTransferManifest Manifest);

/// <summary>
/// PackagePath is nullable, so a result can exist without a package path, with Message holding the
/// text.
/// </summary>
public sealed record OfflineImportedPackage(OfflineTransferItem Item, string? PackagePath, string Message);

/// <summary>
/// PackagePath, Sha256, SourceUri and ErrorMessage may be null; ErrorMessage and Verification
/// default to null when a caller passes none.
/// </summary>
public sealed record DownloadResult(
    OperationOutcome Outcome,
    string? PackagePath,
    long BytesReceived,
    string? Sha256,
    Uri? SourceUri,
    string? ErrorMessage = null,
    PackageVerification? Verification = null);
