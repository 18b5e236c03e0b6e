namespace TreiberPilot.Core.Models;

using TreiberPilot.Core.Enums;

/// <summary>
/// Ergebnis einer einzelnen Treiberquelle: die pro Geraet gefundenen Kandidaten sowie
/// ein maschinenlesbarer Zustand, der in die Pruefung einfliesst.
/// </summary>
public sealed record DriverSourceResult(
    string SourceName,
    DriverSourceState State,
    string? Message,
    IReadOnlyDictionary<string, IReadOnlyList<DriverCandidate>> CandidatesByDevice,
    TimeSpan Duration)
{
    /// <summary>Quelle ohne Treffer (nicht aktiviert, nicht verfuegbar oder explizit keine Treffer).</summary>
    public static DriverSourceResult Empty(string sourceName, DriverSourceState state, string? message,
        TimeSpan duration = default) => new(
        sourceName, state, message,
        new Dictionary<string, IReadOnlyList<DriverCandidate>>(), duration);

    /// <summary>
    /// Counts are summed across devices, so a candidate listed under two devices counts twice.
    /// Devices with 2 and 3 candidates give 5, and Empty gives 0.
    /// </summary>
    public int CandidateCount => CandidatesByDevice.Values.Sum(c => c.Count);

    /// <summary>Reduzierte Sicht: wird im Protokoll und im Rapport ausgewiesen.</summary>
    public DriverSourceStatus ToStatus() =>
        new(SourceName, State, Message, CandidateCount, Duration);
}
