using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// A device currently reporting a Configuration Manager error.
/// </summary>
public sealed record DeviceErrorFinding(
    string DeviceInstanceId,
    string DeviceName,
    string? DeviceClass,
    TreiberPilot.Core.Enums.DeviceStatus Status,
    int? ErrorCode,
    string Explanation,
    string? Recommendation,
    DiagnosticSeverity Severity);
