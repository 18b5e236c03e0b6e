namespace TreiberPilot.Core.Models;

/// <summary>
/// A single entry on the unified driver/BSOD timeline. Every entry
/// carries a <see cref="Source"/> citation.
/// </summary>
public sealed record TimelineEntry(
    DateTimeOffset Time,
    TimelineKind Kind,
    string Title,
    string? Detail,
    string Source,
    string? DeviceInstanceId = null);
