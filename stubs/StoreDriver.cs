// Stand-in data: one driver package in the machine folder's driver store (driver-store.json), the
// way the Windows driver store knows it. The package's files (INF, catalog, binaries, in their
// subfolders) lie in the machine folder under driver-store/<PublishedName>/, where Windows keeps them
// in DriverStore\FileRepository; pnputil /export-driver copies them from there.
namespace TreiberPilot.Stubs;

public sealed record StoreDriver
{
    /// <summary>The machine folder's folder that holds one subfolder of files per published package.</summary>
    public const string FilesFolder = "driver-store";

    public string PublishedName { get; init; } = "";
    public string OriginalName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string ClassName { get; init; } = "";
    public Guid? ClassGuid { get; init; }
    public string Version { get; init; } = "";
    public DateTimeOffset? Date { get; init; }
    public string? SignerName { get; init; }
    public bool IsExtension { get; init; }

    /// <summary>The hardware and compatible ids the package's INF names.</summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    /// <summary>Where the package's files lie in the machine folder.</summary>
    public string FilesPath(MachineFolder machine) => Path.Combine(machine.Path, FilesFolder, PublishedName);
}
