namespace TreiberPilot.Licensing;

/// <summary>
/// Produktiv mitgelieferte Lizenz-Schlüssel (Schlüsselkennung → Ed25519-Public-Key, Base64).
/// Dies sind ÖFFENTLICHE Schlüssel.
///
/// Schlüssel rotieren = neuen Schlüssel mit anderer Kennung zusätzlich eintragen (alter bleibt,
/// bis alle Leases erneuert sind); komplett erledigen = Eintrag hier rauswerfen und neu bauen.
/// </summary>
public static class TrustedLicenseKeys
{
    /// <summary>
    /// Ordinal lookup: a lease's key id must match an entry exactly, including case, or Verify
    /// rejects it as unknown.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Production { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["k20261115-48f0e6"] = "jbduLjzDBVHqAbVgv9vCjxQcrmnrFLQSjQfMrqF0riU=",
        };
}
