/*
 * Describes one installed driver package as init-only properties, with optional details left null
 * when they are not set.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>Ein installierter Treiber aus dem pnputil-Treiberpaket-Inventar.</summary>
public sealed class InstalledDriver
{
    public long Id { get; init; }

    /// <summary>
    /// Defaults to an empty string when no device is assigned.
    /// </summary>
    public string DeviceId { get; init; } = "";

    public string? Provider { get; init; }

    public string? Version { get; init; }

    public DateTimeOffset? DriverDate { get; init; }

    public string? InfName { get; init; }

    public SignatureStatus SignatureStatus { get; init; }

    public DateTimeOffset? InstallDate { get; init; }

    public string? OriginalInfName { get; init; }

    public string? SignerName { get; init; }

    public bool IsInboxDriver { get; init; }
}
