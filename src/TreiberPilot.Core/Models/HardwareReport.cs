using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// The portable hardware snapshot of one PC (FormatVersion 1). It is the export
/// half of the offline-transfer bundle: a source PC serialises its report
/// to a small, human-readable JSON sidecar next to the exported driver packages;
/// a driverless target PC loads it and reads the actual <see cref="Devices"/>
/// statuses — no rescan of the source machine needed.
/// </summary>
public sealed record HardwareReport
{
    /// <summary>File name suffix of the hardware sidecar inside a bundle folder.</summary>
    public const string FileSuffix = ".treiberpilot-bericht.json";

    /// <summary>
    /// The initializers also apply when JSON is read, so a sidecar without FormatVersion, Tool or
    /// Architecture loads as version 1, "TreiberPilot" and "x64".
    /// </summary>
    public int FormatVersion { get; init; } = 1;
    public string Tool { get; init; } = "TreiberPilot";

    /// <summary>Random bundle id; the target identifies "the same source state" by it.</summary>
    public Guid ReportId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Has no initializer, so it stays default(DateTimeOffset) unless the writer sets it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    // Machine identity — displayed on the target ("from PC: …"); never a lookup key.
    public string? SystemManufacturer { get; init; }
    public string? SystemModel { get; init; }
    public string? WindowsVersion { get; init; }
    public string? WindowsBuild { get; init; }
    public string Architecture { get; init; } = "x64";

    /// <summary>
    /// An omitted Devices array loads as empty rather than null.
    /// </summary>
    public IReadOnlyList<ReportDevice> Devices { get; init; } = Array.Empty<ReportDevice>();

    /// <summary>"Acer Aspire A315-24P" — joined manufacturer/model, unknown when both are empty.</summary>
    public string PcLabel => string.Join(" ", new[] { SystemManufacturer, SystemModel }
        .Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } label
        ? label
        : "Unbekannter PC";
}

/// <summary>
/// One device of a <see cref="HardwareReport"/> — only the data an offline match
/// needs (name, hardware/compatible IDs, CM status), not the full
/// <see cref="HardwareDevice"/> model. No hardware serial numbers (PII rule).
/// </summary>
public sealed record ReportDevice
{
    public string DeviceInstanceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string? Manufacturer { get; init; }
    public string? DeviceClass { get; init; }
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CompatibleIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A missing status loads as the enum's zero value.
    /// </summary>
    public DeviceStatus Status { get; init; }
    public int? ErrorCode { get; init; }
    public string? DriverVersion { get; init; }
    public string? DriverProvider { get; init; }
    public DateTimeOffset? DriverDate { get; init; }
}

/// <summary>
/// Outcome of loading a hardware sidecar — the loaded <see cref="Report"/> or an
/// <see cref="Error"/> message describing why it could not be used.
/// </summary>
public sealed record HardwareReportLoadResult(HardwareReport? Report, string? Error);

/// <summary>
/// One exported driver package as the target PC sees it: the package path, the
/// <see cref="DriverCandidate"/> it represents and the source device it was
/// exported for.
/// </summary>
public sealed record OfflinePackage(string PackagePath, DriverCandidate Candidate, ReportDevice Device);

/// <summary>
/// Manifest of an offline-export folder: which source report and PC the exported
/// driver packages belong to, and the list of those packages.
/// </summary>
public sealed record OfflineTransferManifest
{
    /// <summary>Conventional file name inside an offline-export folder.</summary>
    public const string FileName = "treiberpilot-uebertragung.json";
    public int FormatVersion { get; init; } = 1;
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Unlike HardwareReport.ReportId, this has no initializer and never generates an id; an unset
    /// value stays default(Guid).
    /// </summary>
    public Guid ReportId { get; init; }
    public string PcLabel { get; init; } = "";
    /// <summary>
    /// An omitted package list loads as empty rather than null.
    /// </summary>
    public IReadOnlyList<OfflineTransferItem> Packages { get; init; } = Array.Empty<OfflineTransferItem>();
}
