/*
 * Checks the scan rules on their own, without a host: how a device, its installed driver and
 * assessed candidates resolve to a driver status, how candidates are ranked, and how version
 * strings compare. Candidates come from StoreCandidate, which passes each one through
 * DriverCompatibilityAnalyzer.Assess against the same network device, so the tests vary only
 * version, operating system and signer.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;
using TreiberPilot.DriverEngine;

namespace TreiberPilot.Tests;

public sealed class ScanRulesTests
{
    /// <summary>
    /// The defaults describe a working device with no error code; its hardware ID carries a SUBSYS
    /// part and its compatible ID only the class code, so a candidate can match either exactly or
    /// generically.
    /// </summary>
    private static HardwareDevice Device(DeviceStatus status = DeviceStatus.Working, int? code = null) => new()
    {
        Id = @"PCI\VEN_8086&DEV_1234\1",
        DeviceInstanceId = @"PCI\VEN_8086&DEV_1234\1",
        DeviceName = "Netzwerkadapter",
        HardwareIds = [@"PCI\VEN_8086&DEV_1234&SUBSYS_0001"],
        CompatibleIds = [@"PCI\VEN_8086&CC_0200"],
        Status = status,
        ErrorCode = code,
    };

    private static readonly InstalledDriver Installed = new()
    {
        Provider = "Intel",
        Version = "1.2.0.0",
        InfName = "oem5.inf",
        DriverDate = new DateTimeOffset(2023, 1, 1, 0, 0, 0, TimeSpan.Zero),
    };

    /// <summary>
    /// Passing null for os or signer leaves that proof off the candidate before it is assessed.
    /// </summary>
    private static DriverCandidate StoreCandidate(string version, string? os = "Windows 10", string? signer = "Intel Corporation") =>
        DriverCompatibilityAnalyzer.Assess(Device(), new DriverCandidate
        {
            Source = DriverCandidate.LocalDriverStoreSource,
            Manufacturer = "Intel",
            Version = version,
            HardwareId = @"PCI\VEN_8086&DEV_1234&SUBSYS_0001",
            PublishedName = "oem5.inf",
            OperatingSystem = os,
            Architecture = "amd64",
            SignerName = signer,
            DriverDate = new DateTimeOffset(2024, 6, 1, 0, 0, 0, TimeSpan.Zero),
        });

    [Fact]
    public void EachDeviceGetsItsStatus()
    {
        var newer = StoreCandidate("1.10.0.0");

        Assert.Equal(DriverStatus.Current, DriverStatusResolver.Resolve(Device(), Installed, [StoreCandidate("1.1.0.0")], null).Status);

        var update = DriverStatusResolver.Resolve(Device(), Installed, [newer], null);
        Assert.Equal(DriverStatus.UpdateAvailable, update.Status);
        Assert.Same(newer, update.Candidate);

        // With no installed driver and device error code 28, the status is Missing, and the code
        // is quoted in the explanation.
        var missing = DriverStatusResolver.Resolve(Device(DeviceStatus.DriverMissing, 28), null, [newer], null);
        Assert.Equal(DriverStatus.Missing, missing.Status);
        Assert.Contains("(Code 28)", missing.Explanation);

        // A device in error stays Error even when a newer candidate exists, and that candidate is
        // still attached.
        var problem = DriverStatusResolver.Resolve(Device(DeviceStatus.Error, 10), Installed, [newer], null);
        Assert.Equal(DriverStatus.Error, problem.Status);
        Assert.Same(newer, problem.Candidate);

        // A non-null source error makes the status Unknown, overriding the newer candidate.
        Assert.Equal(DriverStatus.Unknown, DriverStatusResolver.Resolve(Device(), Installed, [newer], "Quelle gestört").Status);
    }

    [Fact]
    public void NewerVersionsWithoutProofAreHeldForReview()
    {
        // Without an operating system the candidate is Unverified; a newer driver that is
        // unverified or unsigned asks for review instead of counting as an update, and one built
        // for an older Windows is Incompatible.
        var unverified = StoreCandidate("2.0.0.0", os: null);
        Assert.Equal(CompatibilityStatus.Unverified, unverified.Compatibility);
        Assert.Equal(DriverStatus.VerificationRequired, DriverStatusResolver.Resolve(Device(), Installed, [unverified], null).Status);

        var unsigned = StoreCandidate("2.0.0.0", signer: null);
        Assert.Equal(DriverStatus.VerificationRequired, DriverStatusResolver.Resolve(Device(), Installed, [unsigned], null).Status);

        var incompatible = StoreCandidate("2.0.0.0", os: "Windows 7 (6.1)");
        Assert.Equal(DriverStatus.Incompatible, DriverStatusResolver.Resolve(Device(), Installed, [incompatible], null).Status);
    }

    [Fact]
    public void RankingPutsCheckedExactNewerCandidatesFirst()
    {
        // The assessed candidate is copied with its hardware ID set to the compatible ID and
        // assessed again, so its match level is recomputed as CompatibleId.
        var generic = DriverCompatibilityAnalyzer.Assess(Device(), StoreCandidate("9.0.0.0") with { HardwareId = @"PCI\VEN_8086&CC_0200" });
        Assert.Equal(IdMatchLevel.CompatibleId, generic.MatchLevel);
        var unverified = StoreCandidate("9.9.0.0", os: null);
        var incompatible = StoreCandidate("9.9.9.0", os: "Windows 7");
        var older = StoreCandidate("1.9.0.0");
        var newest = StoreCandidate("1.10.0.0");

        var ranked = DriverCandidateRanker.Rank([incompatible, unverified, generic, older, newest]);

        // Exact, checked candidates come first, newest first (1.10 before 1.9), then the generic
        // match despite its 9.0 version, then the unverified one and last the incompatible one,
        // whatever their versions.
        Assert.Equal([newest, older, generic, unverified, incompatible], ranked);
    }

    [Theory]
    [InlineData("10.0.10", "10.0.9", 1)]
    [InlineData("1.2", "1.2.0.0", 0)]
    [InlineData("3.0.0.1", "3.1", -1)]
    public void VersionsCompareByNumber(string left, string right, int expected) =>
        Assert.Equal(expected, Math.Sign(DriverVersionComparer.Compare(left, right)!.Value));

    [Theory]
    [InlineData("1..2")]
    [InlineData("1.2.3.4.5")]
    [InlineData("v1.2")]
    [InlineData("")]
    public void UnreadableVersionsAreNeverNewer(string version)
    {
        // An empty part, a fifth part, a letter or an empty string makes Compare return null, and
        // IsNewer then answers false.
        Assert.Null(DriverVersionComparer.Compare(version, "1.0"));
        Assert.False(DriverVersionComparer.IsNewer(version, "1.0"));
    }
}
