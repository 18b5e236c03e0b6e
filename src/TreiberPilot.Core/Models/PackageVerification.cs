namespace TreiberPilot.Core.Models;

/// <summary>
/// A single trust signal collected before a driver package is staged.
/// </summary>
public sealed record PackageCheck(string Name, PackageCheckState State, string Details);

/// <summary>
/// Result of verifying a driver package before installation: the individual
/// checks performed and the SHA-256 fingerprint of the payload.
/// </summary>
public sealed record PackageVerification(
    IReadOnlyList<PackageCheck> Checks,
    string? Sha256 = null,
    string? DriverDirectory = null,
    string? InfPath = null)
{
    /// <summary>True when at least one check passed and none of them failed.</summary>
    public bool IsTrusted => Checks.Any(c => c.State == PackageCheckState.Passed)
        && Checks.All(c => c.State != PackageCheckState.Failed);

    /// <summary>The first failed check, if any.</summary>
    public PackageCheck? FirstFailure => Checks.FirstOrDefault(c => c.State == PackageCheckState.Failed);
}
