namespace TreiberPilot.Licensing;

/// <summary>Ergebnis der Lease-Prüfung in <see cref="LeaseVerifier" />.</summary>
public enum LeaseCheck
{
    /// <summary>
    /// Zero is Invalid, so an unset result never counts as a valid lease.
    /// </summary>
    Invalid = 0,
    Expired = 1,
    Valid = 2,
}
