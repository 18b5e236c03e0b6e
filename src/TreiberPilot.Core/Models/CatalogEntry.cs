namespace TreiberPilot.Core.Models;

/// <summary>
/// Comparable metadata stored when a driver reaches the local catalog.
/// </summary>
public sealed record CatalogEntry
{
    /// <summary>Catalog row id; zero for entries that have not been stored yet.</summary>
    public long Id { get; init; }
    public string SourceName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    /// <summary>
    /// Filled from the candidate's Title by From; the candidate has no separate model field here.
    /// </summary>
    public string Model { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public string Version { get; init; } = "";
    public string VendorVersion { get; init; } = "";
    public DateTimeOffset? ReleaseDate { get; init; }
    public Uri? SourceUri { get; init; }
    public Uri? DownloadUri { get; init; }
    public string OperatingSystem { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string SignerName { get; init; } = "";
    /// <summary>Approval state of the entry: "Pending" by default.</summary>
    public string ApprovalStatus { get; init; } = "Pending";
    /// <summary>
    /// Has no default, so an entry built without From holds DateTimeOffset's minimum value unless
    /// set.
    /// </summary>
    public DateTimeOffset RetrievedAt { get; init; }

    /// <summary>Builds a catalog entry from a retrieved candidate, stamped with the retrieval time.</summary>
    public static CatalogEntry From(DriverCandidate candidate, DateTimeOffset retrievedAt)
    {
        // A null candidate throws ArgumentNullException before any entry is built.
        ArgumentNullException.ThrowIfNull(candidate);
        // Id is left at zero and ApprovalStatus at "Pending", so every entry built here counts as
        // unstored and unapproved.
        return new CatalogEntry
        {
            SourceName = candidate.Source,
            Manufacturer = candidate.Manufacturer,
            Model = candidate.Title,
            HardwareId = candidate.HardwareId,
            Version = candidate.Version,
            VendorVersion = candidate.VendorVersion,
            ReleaseDate = candidate.DriverDate,
            SourceUri = candidate.OfficialSourceUri,
            DownloadUri = candidate.DownloadUri,
            OperatingSystem = candidate.OperatingSystem,
            Architecture = candidate.Architecture,
            SignerName = candidate.SignerName,
            RetrievedAt = retrievedAt
        };
    }
}
