/*
 * Exercises the licence service's activation and loading against a local licence server from the
 * stubs and a licence store, checking both what the user is told and what ends up stored.
 * Activation has three outcomes here: a key refused by the local format check before any request,
 * a well-formed key refused by the server, and a server that cannot be reached. Loading has three
 * too: the free state with every Pro gate closed, stored leases that fail signature checks, and a
 * licence file that cannot be parsed. Most tests build their host through Host, which gives the
 * service a fixed device id.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NSec.Cryptography;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Licensing;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>
/// xUnit runs test classes that share this collection name one after another, never in parallel
/// with each other.
/// </summary>
[Collection("Machine")]
public sealed class LicensingTests
{
    /// <summary>A made-up MachineGuid of the Windows registry.</summary>
    private const string MachineGuid = "3f2a9c1e-7b4d-4e8a-9c6f-1d2e3f4a5b6c";

    /// <summary>What DeviceIdentity.Current gives for it.</summary>
    private static readonly string DeviceId = DeviceIdentity.ComputeDeviceId(MachineGuid);

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeAnyServerCall()
    {
        using var server = new LicenseServerStandIn();
        using var host = Host(server.Address);

        // A call to the server would have been answered with invalid_license_key.
        var result = await host.Get<ILicenseService>().ActivateAsync("TPILOT-ABCD", CancellationToken.None);

        Assert.False(result.Success);
        // StartsWith lets the message carry further text after this fixed first sentence.
        Assert.StartsWith("Das ist kein gültiger Lizenzschlüssel.", result.Message, StringComparison.Ordinal);
    }

    [Fact]
    public async Task WellFormedKeyIsRefusedByTheServerAndNothingIsStored()
    {
        // As AppHost composes it, with the stand-ins' licence server and the machine folder's MachineGuid.
        using var host = new TestHost(services =>
        {
            services.AddSingleton<IAppInfo, TestAppInfo>();
            services.AddTreiberPilotLicensing();
        }, withWindowsStandIns: true);
        // This host does not use Host's fixed device id, so the MachineGuid is written into the
        // machine folder for the registered device lookup to find.
        host.Machine.Write(MachineFolder.MachineGuidFile, MachineGuid);
        var license = host.Get<ILicenseService>();

        // Surrounding spaces and lower case do not stop this key from reaching the server: the
        // expected result is the server's invalid_license_key explanation, not the local format
        // message.
        var result = await license.ActivateAsync(" tpilot-abcd-1234-efgh-5678-ijkl ", CancellationToken.None);

        Assert.Equal(new LicenseActionResult(false, LicenseService.Explain("invalid_license_key")), result);
        // A refused activation leaves the service at status None, the store empty and the config
        // directory without any file or folder.
        Assert.Equal(LicenseStatus.None, license.Current.Status);
        Assert.Null(host.Get<ILicenseStore>().Load());
        Assert.Empty(Directory.EnumerateFileSystemEntries(host.Paths.ConfigDirectory));
    }

    [Fact]
    public async Task UnreachableServerIsANetworkErrorNotARefusal()
    {
        Uri address;
        // The using block disposes the server before the host is built, so its address is known
        // but nothing answers there; the expected network_error keeps an outage apart from an
        // invalid key.
        using (var server = new LicenseServerStandIn())
            address = server.Address;
        using var host = Host(address);

        var result = await host.Get<ILicenseService>().ActivateAsync("TPILOT-ABCD-1234-EFGH", CancellationToken.None);

        Assert.Equal(new LicenseActionResult(false, LicenseService.Explain("network_error")), result);
    }

    [Fact]
    public async Task FreeStateHasNoProFeatureAndEachGateRefuses()
    {
        // Built without Host, so no server address or fixed device id is set; with no stored
        // lease, LoadAsync ends on the shared LicenseState.Free instance.
        using var host = new TestHost(services =>
        {
            services.AddSingleton<IAppInfo, TestAppInfo>();
            services.AddTreiberPilotLicensing();
        }, withWindowsStandIns: true);
        await host.InitializedAsync();
        var license = host.Get<ILicenseService>();

        await license.LoadAsync(CancellationToken.None);

        Assert.Same(LicenseState.Free, license.Current);
        Assert.All(ProFeatures.All, feature => Assert.False(license.IsEnabled(feature)));
        // The gates are checked through the services that enforce them: the watchlist throws
        // ProFeatureLockedException, while the maintenance runner returns a skipped result with no
        // scan instead of throwing.
        var locked = await Assert.ThrowsAsync<ProFeatureLockedException>(
            () => host.Get<IWatchlistService>().CheckAsync(CancellationToken.None));
        Assert.Equal(ProFeatures.LockedMessage(ProFeature.Watchlist), locked.Message);
        var run = await host.Get<IMaintenanceRunner>().RunAsync(CancellationToken.None);
        Assert.Equal(ProFeatures.LockedMessage(ProFeature.ScheduledMaintenance), run.SkippedReason);
        Assert.Null(run.Scan);
    }

    /// <summary>
    /// Each forgery breaks one step of verification: 'malformed' fills the fields with text that is
    /// not Base64url, 'unknown key id' uses a key id outside the built-in table, and 'other key'
    /// keeps the right key id but signs with a key that no table holds.
    /// </summary>
    [Theory]
    [InlineData("malformed", "Die Lizenz ist beschädigt.")]
    [InlineData("unknown key id", "Die Lizenz ist mit einem unbekannten Schlüssel signiert.")]
    [InlineData("other key", "Die Signatur der Lizenz ist ungültig.")]
    public async Task StoredLeaseNotSignedByTheBuiltInKeyUnlocksNothing(string forgery, string reason)
    {
        using var server = new LicenseServerStandIn();
        using var host = Host(server.Address);
        // The forged lease goes straight into the store, bypassing activation, so the verification
        // in LoadAsync is the only check it meets.
        host.Get<ILicenseStore>().Save(new StoredLicense
        {
            Lease = Forge(forgery),
            MaskedKey = "TPILOT-…-IJKL",
        });
        var license = host.Get<ILicenseService>();

        await license.LoadAsync(CancellationToken.None);

        // A stored lease that fails verification reads as Invalid with its reason in Detail,
        // unlike an unreadable file, which reads as Free; CurrentLease stays null, so no feature
        // is on.
        Assert.Equal(LicenseStatus.Invalid, license.Current.Status);
        Assert.StartsWith(reason, license.Current.Detail, StringComparison.Ordinal);
        Assert.Null(license.CurrentLease);
        Assert.All(ProFeatures.All, feature => Assert.False(license.IsEnabled(feature)));
    }

    [Fact]
    public async Task DamagedLicenceFileReadsAsTheFreeState()
    {
        using var server = new LicenseServerStandIn();
        using var host = Host(server.Address);
        Directory.CreateDirectory(host.Paths.ConfigDirectory);
        // The JSON is cut off after its first property name, so lizenz.json cannot be parsed;
        // loading must still end in the shared Free state rather than failing.
        await File.WriteAllTextAsync(Path.Combine(host.Paths.ConfigDirectory, "lizenz.json"), "{\"Lease\":");
        var license = host.Get<ILicenseService>();

        await license.LoadAsync(CancellationToken.None);

        Assert.Same(LicenseState.Free, license.Current);
    }

    /// <summary>
    /// The licensing part as AppHost registers it, with the server address set to the stand-in and
    /// the device id given in place of the registry's MachineGuid.
    /// </summary>
    private static TestHost Host(Uri server) => new(services =>
    {
        services.AddSingleton<IAppInfo, TestAppInfo>();
        services.AddTreiberPilotLicensing();
        services.Configure<LicenseServerOptions>(options => options.Address = server);
        // Registered after AddTreiberPilotLicensing, so resolving ILicenseService picks this later
        // registration; it builds the service from the same dependencies but with the fixed
        // DeviceId and the production key table.
        services.AddSingleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<ILicenseApi>(),
            sp.GetRequiredService<ILicenseStore>(), sp.GetRequiredService<IAppInfo>(),
            sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<ILogger<LicenseService>>(),
            () => DeviceId, TrustedLicenseKeys.Production));
    });

    /// <summary>
    /// A lease for this device with every feature, broken in one way. Its own key is made here and
    /// thrown away; it never enters a key table.
    /// </summary>
    private static LicenseLease Forge(string forgery)
    {
        // Only 'unknown key id' gets an id outside the table; the other cases take the production
        // table's key id, and Single throws unless that table holds exactly one key.
        var kid = forgery == "unknown key id" ? "k20990101-000000" : TrustedLicenseKeys.Production.Keys.Single();
        // Times are Unix seconds: refresh_after is one day (86400 s) after iat and exp fourteen
        // days (1,209,600 s) after, so the lease is current and its device hash matches DeviceId;
        // only the key id or signature can make it fail.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = Encoding.UTF8.GetBytes($$"""
            {"v":1,"lease_id":"l1","kid":"{{kid}}","license_id":"x1","product":"treiberpilot","plan":"Pro",
             "license_type":"subscription","activation_id":"a1","device":"{{DeviceIdentity.HashDeviceId(DeviceId)}}",
             "iat":{{now}},"refresh_after":{{now + 86400}},"exp":{{now + 14 * 86400}},"status":"active",
             "features":{"driver_install":true,"offline_mode":true,"scheduled_maintenance":true,"watchlist":true,"export_pdf":true},
             "max_activations":3}
            """);
        // A fresh Ed25519 key is made on each call and disposed when the method ends, so the
        // signature is genuine Ed25519 but from a key no table knows.
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var signature = SignatureAlgorithm.Ed25519.Sign(key, payload);
        // In the 'malformed' case both payload and signature fields hold text that is not
        // Base64url, so decoding fails before any signature check.
        return forgery == "malformed"
            ? new LicenseLease(LeaseVerifier.Format, LeaseVerifier.Algorithm, kid, "*kein base64*", "*")
            : new LicenseLease(LeaseVerifier.Format, LeaseVerifier.Algorithm, kid, Base64Url(payload), Base64Url(signature));
    }

    /// <summary>
    /// Base64url without padding: for bytes FB FF, Base64 gives '+/8=', trimming gives '+/8', and
    /// the replacements give '-_8'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed class TestAppInfo : IAppInfo
    {
        public string Version => "1.0.0";

        public string InformationalVersion => "1.0.0-test";

        public bool IsDevelopmentBuild => true;
    }
}
