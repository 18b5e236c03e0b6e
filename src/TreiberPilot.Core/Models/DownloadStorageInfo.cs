namespace TreiberPilot.Core.Models;

/// <summary>Filesystem usage for the managed package and partial-download directories.</summary>
public sealed record DownloadStorageInfo(string Directory, int PackageCount, long PackageBytes, long PartialBytes)
{
    /// <summary>Whether cleanup has any files to remove.</summary>
    public bool HasContent => PackageCount > 0 || PackageBytes > 0 || PartialBytes > 0;
}
