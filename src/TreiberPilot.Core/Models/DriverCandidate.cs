using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Ein Treiberkandidat aus dem Windows-Treiberspeicher oder aus Windows Update.</summary>
public sealed record DriverCandidate
{
    /// <summary>Herstellerneutraler Quellenname fuer Offline-Treiber aus dem Windows-Treiberspeicher.</summary>
    public const string LocalDriverStoreSource = "Windows-Treiberspeicher";

    /// <summary>Quellenname fuer Treiberaktualisierungen ueber Windows Update.</summary>
    public const string WindowsUpdateSource = "Windows Update";

    /// <summary>Gibt an, ob der Kandidat aus dem Windows-Treiberspeicher stammt.</summary>
    public bool IsLocal => Source == LocalDriverStoreSource;

    /// <summary>Gibt an, ob der Treiber ueber Windows Update installiert werden kann.</summary>
    public bool InstallsViaWindowsUpdate => Source == WindowsUpdateSource && !string.IsNullOrWhiteSpace(WindowsUpdateId);

    /// <summary>Voll qualifizierte Windows-Update-Kennung fuer Installationsaktionen.</summary>
    public string? WindowsUpdateId { get; init; }

    public long Id { get; init; }
    /// <summary>
    /// Source defaults to an empty string, so a candidate built without a source is neither local
    /// nor installable through Windows Update. Both checks compare exactly and are case-sensitive
    /// against the two constants.
    /// </summary>
    public string Source { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Version { get; init; } = "";
    public string? VendorVersion { get; init; }
    public string? Title { get; init; }
    public DateTimeOffset? DriverDate { get; init; }
    public string HardwareId { get; init; } = "";
    public string? PublishedName { get; init; }
    public string? OriginalInfName { get; init; }
    public string? ClassName { get; init; }
    public string? SignerName { get; init; }
    public int? WindowsRank { get; init; }
    public bool IsInstalled { get; init; }
    public bool IsMatchedByWindows { get; init; }
    public Uri? DownloadUri { get; init; }
    public long? DownloadSizeBytes { get; init; }
    public Uri? OfficialSourceUri { get; init; }
    public string? OperatingSystem { get; init; }
    public string? Architecture { get; init; }
    public string? Sha256 { get; init; }
    public SignatureStatus SignatureStatus { get; init; }
    public CompatibilityStatus Compatibility { get; init; }
    public IdMatchLevel MatchLevel { get; init; }
    /// <summary>
    /// Only Compatible counts as compatible; every other status makes this false, and
    /// CompatibilityReason may carry the explanation.
    /// </summary>
    public bool IsCompatible => Compatibility == CompatibilityStatus.Compatible;
    public string CompatibilityReason { get; init; } = "";
}
