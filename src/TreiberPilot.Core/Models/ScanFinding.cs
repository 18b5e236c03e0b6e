/*
 * Immutable records pair a scanned device with its driver status or a recommended candidate.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>
/// Candidate may be omitted; it defaults to null.
/// </summary>
public sealed record ScanFinding(HardwareDevice Device, InstalledDriver? InstalledDriver, DriverStatus Status, string Explanation, DriverCandidate? Candidate = null);
public sealed record DriverRecommendation(HardwareDevice Device, DriverCandidate Candidate, string Reason);
