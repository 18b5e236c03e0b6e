namespace TreiberPilot.Core.Models;

/// <summary>
/// A single bugcheck event correlated with driver evidence.
/// Anything that is an inference rather than measured fact is labelled in <see cref="Assumption"/>.
/// </summary>
public sealed record BlueScreenEntry(
    DateTimeOffset Time,
    BugCheckData BugCheck,
    string? CodeName,
    string Explanation,
    IReadOnlyList<string> Sources,
    string? DumpFile,
    IReadOnlyList<TimelineEntry> RecentDriverChanges,
    string? Assumption);
