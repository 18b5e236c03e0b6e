using TreiberPilot.Core.Models;

namespace TreiberPilot.Licensing;

/// <summary>
/// Die auf diesem PC gespeicherte Aktivierung. Der Lizenzschlüssel selbst wird nie gespeichert,
/// nur seine gekürzte Form; der Aktivierungs-Token nur geschützt.
/// </summary>
public sealed record StoredLicense
{
    /// <summary>The signed lease; null after the server rejected the activation.</summary>
    public LicenseLease? Lease { get; init; }

    /// <summary>The activation token as returned by <see cref="ILicenseStore.Protect" />.</summary>
    public string? ProtectedToken { get; init; }

    public string? MaskedKey { get; init; }

    public string? PlanName { get; init; }

    public DateTimeOffset? LastOnlineCheck { get; init; }

    /// <summary>Why the server rejected the activation; set only together with a null lease.</summary>
    public string? Rejection { get; init; }
}
