namespace TreiberPilot.Licensing;

/// <summary>Signierter Inhalt einer Lizenz.</summary>
public sealed record LeasePayload(
    string LeaseId,
    string Kid,
    string LicenseId,
    string Product,
    string Plan,
    string LicenseType,
    string ActivationId,
    string Device,
    DateTimeOffset IssuedAt,
    DateTimeOffset RefreshAfter,
    DateTimeOffset Expires,
    DateTimeOffset? LicenseExpires,
    string Status,
    IReadOnlySet<string> Features,
    int MaxActivations);
