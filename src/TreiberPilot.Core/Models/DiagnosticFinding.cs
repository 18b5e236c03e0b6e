using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// A single diagnostic result. How directly it was observed is given by
/// <see cref="Evidence"/>, with its origin in <see cref="Source"/>.
/// </summary>
public sealed record DiagnosticFinding(
    string Title,
    string Detail,
    EvidenceLevel Evidence,
    string Source,
    DiagnosticSeverity Severity,
    DiagnosticCategory Category,
    string? Recommendation = null,
    string? DeviceInstanceId = null);
