namespace TreiberPilot.Core.Models;

using TreiberPilot.Core.Enums;

/// <summary>Statusmeldung einer Quelle fuer Protokoll, Oberflaeche und Rapport.</summary>
public sealed record DriverSourceStatus(
    string SourceName,
    DriverSourceState State,
    string? Message,
    int CandidateCount,
    TimeSpan Duration);
