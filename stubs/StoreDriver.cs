// Stand-in data: one driver package in the machine folder's driver store (driver-store.json), the
// way the Windows driver store knows it.
namespace TreiberPilot.Stubs;

public sealed record StoreDriver
{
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
}
