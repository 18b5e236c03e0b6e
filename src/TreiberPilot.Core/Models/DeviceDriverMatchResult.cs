using System.Collections.Generic;

namespace TreiberPilot.Core.Models;

/// <summary>Ergebnis des Versuchs, Katalogtreiber (<see cref="DriverCandidate"/>) den erkannten Geräten
/// zuzuordnen: Verfügbarkeit, Kandidaten je Geräte-ID und Meldung.</summary>
public sealed record DeviceDriverMatchResult(
    bool IsAvailable,
    IReadOnlyDictionary<string, IReadOnlyList<DriverCandidate>> CandidatesByDevice,
    string Message)
{
    /// <summary>Nicht verfügbar, mit Meldung und ohne Kandidaten.</summary>
    public static DeviceDriverMatchResult Unavailable(string message) => new(false, new Dictionary<string, IReadOnlyList<DriverCandidate>>(), message);
}
