namespace TreiberPilot.Core.Models;

/// <summary>Protokollunabhängiger Zwischenschritt aus dem Windows-Ereignisprotokoll, noch ohne Gerätezuordnung.</summary>
public sealed record RawEventRecord(
    DateTimeOffset Time,
    string LogName,
    string ProviderName,
    int EventId,
    int Level,
    IReadOnlyDictionary<string, string> Properties,
    string? Message);
