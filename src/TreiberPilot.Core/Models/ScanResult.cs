using System.Collections.Generic;
using System.Linq;
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Ergebnis eines Scans: Geräte, gefundene neuere Treiber und Fehler.</summary>
public sealed record ScanResult(
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    OperationOutcome Outcome,
    IReadOnlyList<ScanFinding> Findings,
    IReadOnlyList<DriverRecommendation> Recommendations,
    IReadOnlyList<string> Errors,
    IReadOnlyList<DriverSourceStatus>? Sources = null,
    bool OnlineSearchEnabled = false)
{
    /// <summary>Status jeder abgefragten Quelle in diesem Scan (leer, wenn kein Status erfasst
    /// wurde).</summary>
    public IReadOnlyList<DriverSourceStatus> SourceStatuses => Sources ?? [];

    /// <summary>True, wenn in diesem Scan mindestens eine Quelle tatsächlich abgefragt wurde.</summary>
    public bool OnlineSearched => SourceStatuses.Any(s => s.State == DriverSourceState.Searched);

    /// <summary>Anzahl der Geräte mit diesem Status.</summary>
    public int Count(DriverStatus status) => Findings.Count(f => f.Status == status);

    /// <summary>Der Befund zum Gerät mit dieser ID, oder <see langword="null"/>, wenn es keinen gibt.</summary>
    public ScanFinding? Find(string deviceId) => Findings.FirstOrDefault(f => string.Equals(f.Device.Id, deviceId, StringComparison.Ordinal));
}
