/*
 * Checks how device records in the machine folder become HardwareDevice values. It also checks how
 * the hardware inventory caches and refreshes them and records added and removed devices in the
 * history, and how the driver inventory pairs each device with a driver store package. The Device
 * helper gives every record a hardware id built from its id plus one shared compatible id, so a
 * store package listing that compatible id is a candidate for all of them. A last test feeds
 * pnputil text in English and German to PnpUtilDriverPackageSource.Parse.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.DriverEngine;
using TreiberPilot.Hardware;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>Tests that run the pnputil stand-in share PATH, so they run one after another.</summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public sealed class MachineCollection;

[Collection("Machine")]
public sealed class HardwareTests
{
    /// <summary>
    /// Every record carries this class GUID, the same value the German pnputil block lists.
    /// </summary>
    private static readonly Guid NetClass = new("4d36e972-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// A record without an inf also has no provider, and a record that is not present has null
    /// status flags.
    /// </summary>
    private static RawDeviceRecord Device(string id, uint problem = 0, bool present = true, string? inf = null, string? version = null) => new()
    {
        InstanceId = id,
        Description = "Gerät " + id,
        HardwareIds = [$@"PCI\VEN_8086&DEV_{id}"],
        CompatibleIds = [@"PCI\CC_0200"],
        ClassName = "Net",
        ClassGuid = NetClass,
        InfName = inf,
        DriverVersion = version,
        DriverProvider = inf is null ? null : "Contoso",
        IsPresent = present,
        StatusFlags = present ? 0x0180200Au : null,
        ProblemCode = problem,
    };

    [Fact]
    public async Task InventoryCountsDevicesAndRecordsChangesInTheHistory()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        // A works with a driver, B has code 10, C code 22, D is absent and E has code 28.
        host.Machine.Write(MachineFolder.DevicesFile, new[]
        {
            Device("A", inf: "oem3.inf", version: "1.0.0.0"), Device("B", problem: 10), Device("C", problem: 22),
            Device("D", present: false), Device("E", problem: 28),
        });
        var inventory = host.Get<IHardwareInventoryService>();

        var first = await inventory.GetOrRefreshAsync(CancellationToken.None);
        // The second call returns the cached inventory object rather than scanning again.
        Assert.Same(first, await inventory.GetOrRefreshAsync(CancellationToken.None));
        // Present are A, B, C and E, so 4. Problems are B and E, so 2, because C's code 22 counts
        // as disabled, which gives 1.
        Assert.Equal((4, 2, 1), (first.PresentCount, first.ProblemCount, first.DisabledCount));
        Assert.Equal(DeviceStatus.NotPresent, first.Devices.Single(d => d.Id == "D").Status);

        host.Machine.Write(MachineFolder.DevicesFile, new[]
        {
            Device("B", problem: 10), Device("C", problem: 22), Device("D", present: false), Device("E", problem: 28), Device("F"),
        });
        // A is dropped and F added. RefreshAsync replaces Current and writes one history entry per
        // change.
        var second = await inventory.RefreshAsync(CancellationToken.None);

        Assert.Same(second, inventory.Current);
        // Reading from DetectedAt limits the history to this refresh, and Order() keeps the
        // assertion independent of the order of entries that share a date.
        var titles = (await host.Get<IHistoryService>().GetAsync(second.DetectedAt, CancellationToken.None)).Select(e => e.Title);
        Assert.Equal(["Gerät entfernt: Gerät A", "Neues Gerät: Gerät F"], titles.Order());
    }

    [Fact]
    public async Task DriverInventoryPairsDevicesWithTheirStorePackages()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        // A uses the third-party oem3.inf, B uses net1ix64.inf, and E has code 28 and no driver.
        host.Machine.Write(MachineFolder.DevicesFile, new[]
        {
            Device("A", inf: "oem3.inf", version: "1.0.0.0"), Device("B", inf: "net1ix64.inf", version: "10.0.1"), Device("E", problem: 28),
        });
        // oem3 matches A by hardware id. oem4 matches only the shared compatible id and is
        // installed on no device.
        host.Machine.Write(MachineFolder.DriverStoreFile, new[]
        {
            new StoreDriver { PublishedName = "oem3.inf", OriginalName = "contoso.inf", Provider = "Contoso", ClassName = "Net", Version = "1.0.0.0",
                Date = new DateTimeOffset(2024, 2, 1, 0, 0, 0, TimeSpan.Zero), SignerName = "Contoso Ltd.", HardwareIds = [@"PCI\VEN_8086&DEV_A"] },
            new StoreDriver { PublishedName = "oem4.inf", OriginalName = "contoso.inf", Provider = "Contoso", ClassName = "Net", Version = "1.5.0.0",
                HardwareIds = [@"PCI\CC_0200"] },
        });

        var drivers = await host.Get<IDriverInventoryService>().RefreshAsync(CancellationToken.None);

        Assert.True(drivers.PackageResult.IsAvailable);
        // Installed are A and B, so 2. Third-party is only A, so 1. Missing is E, so 1.
        Assert.Equal((2, 1, 1), (drivers.InstalledCount, drivers.ThirdPartyCount, drivers.MissingCount));
        var thirdParty = drivers.Find("A")!.Driver!;
        Assert.Equal(("contoso.inf", "Contoso Ltd.", SignatureStatus.Signed), (thirdParty.OriginalInfName, thirdParty.SignerName, thirdParty.SignatureStatus));
        // B's net1ix64.inf is not in the store list, yet it counts as installed and is reported as
        // an inbox driver.
        Assert.True(drivers.Find("B")!.Driver!.IsInboxDriver);
        Assert.Null(drivers.Find("E")!.Driver);
        // oem4 stays unassigned even though its compatible id makes it a candidate for every
        // device.
        Assert.Equal(["oem4.inf"], drivers.UnassignedPackages.Select(p => p.PublishedName));

        // E gets a driver, then "Neu erkennen": asked again, as the device details do, the inventory names the new package.
        Assert.Equal(0, PnpUtilStandIn.Run(host.Machine, ["/scan-devices"], TextWriter.Null));
        await host.Get<IHardwareInventoryService>().RefreshAsync(CancellationToken.None);
        Assert.Equal("1.5.0.0", (await host.Get<IDriverInventoryService>().GetOrRefreshAsync(CancellationToken.None)).Find("E")!.Driver!.Version);

        var matches = await host.Get<IDeviceDriverMatchSource>().ReadAsync(CancellationToken.None);
        var forA = matches.CandidatesByDevice["A"];
        // The hardware-id match oem3, installed on A, is listed first and has the lower
        // WindowsRank. The compatible-id match oem4 follows.
        Assert.Equal(["oem3.inf", "oem4.inf"], forA.Select(c => c.PublishedName));
        Assert.True(forA[0].IsInstalled && !forA[1].IsInstalled);
        Assert.True(forA[0].WindowsRank < forA[1].WindowsRank);
        Assert.Equal((new DateTimeOffset(2024, 2, 1, 0, 0, 0, TimeSpan.Zero), "1.0.0.0"), (forA[0].DriverDate, forA[0].Version));
    }

    [Fact]
    public void RawRecordsBecomeDevicesWithoutGuessing()
    {
        // The with expression changes only FriendlyName, and the result shows FriendlyName wins
        // over Description for the name.
        var noDriver = HardwareDetectionService.ToDevice(Device("A") with { FriendlyName = "WLAN" });
        // A device with no inf is still Working, and its DriverVersion stays null.
        Assert.Equal(("WLAN", DeviceStatus.Working, null, null), (noDriver.DeviceName, noDriver.Status, noDriver.DriverVersion, noDriver.ErrorCode));

        var problem = HardwareDetectionService.ToDevice(Device("B", problem: 43));
        Assert.Equal((DeviceStatus.Error, 43, true), (problem.Status, problem.ErrorCode, problem.HasProblem));

        // With null flags the status is Unknown rather than Working, and the name falls back to
        // the instance id "C". HardwareId is null while HardwareIds becomes an empty list.
        var unread = HardwareDetectionService.ToDevice(Device("C") with { StatusFlags = null, HardwareIds = null, Description = null });
        Assert.Equal((DeviceStatus.Unknown, "C", null), (unread.Status, unread.DeviceName, unread.HardwareId));
        Assert.Empty(unread.HardwareIds);
    }

    [Fact]
    public void PnpUtilOutputIsReadByOrderAndShapeInAnyLanguage()
    {
        // Two blocks separated by a blank line, the second with German labels. The parser must
        // match fields by their order and the shape of their values, not by label text.
        const string output = """
            Microsoft PnP Utility

            Published Name:     oem7.inf
            Original Name:      ext.inf
            Provider Name:      Contoso
            Class Name:         Extensions
            Class GUID:         {e2f84ce7-8efa-411c-aa69-97454ca4cb57}
            Extension ID:       {11111111-2222-3333-4444-555555555555}
            Driver Version:     12/24/2023 2.10.0.1
            Signer Name:

            Veröffentlichter Name:  oem8.inf
            Originalname:           net.inf
            Anbieter:               Fabrikam
            Klasse:                 Netzwerkadapter
            Klassen-GUID:           {4d36e972-e325-11ce-bfc1-08002be10318}
            Treiberversion:         kaputt
            Signaturgeber:          Fabrikam Ltd.
            """;

        var packages = PnpUtilDriverPackageSource.Parse(output);

        Assert.Equal(2, packages.Count);
        Assert.Equal(("ext.inf", "Contoso", true, null, "2.10.0.1"),
            (packages[0].OriginalName, packages[0].Provider, packages[0].IsExtension, packages[0].SignerName, packages[0].Version));
        Assert.Equal(new DateTimeOffset(2023, 12, 24, 0, 0, 0, TimeSpan.Zero), packages[0].DriverDate);
        // "kaputt" gives neither a version nor a date, and parsing still goes on to the signer
        // line.
        Assert.Equal(("oem8.inf", "Netzwerkadapter", false, null, (DateTimeOffset?)null),
            (packages[1].PublishedName, packages[1].ClassName, packages[1].IsExtension, packages[1].Version, packages[1].DriverDate));
        Assert.Equal(new Guid("4d36e972-e325-11ce-bfc1-08002be10318"), packages[1].ClassGuid);
    }
}
