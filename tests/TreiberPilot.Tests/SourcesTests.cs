/*
 * Tests the driver sources and the scan and download services on one seeded machine. FillMachine
 * writes the devices, the driver store, the Windows Update offers and the vendor server offers. A
 * scan merges them into one status and candidate per device and records history. A download then
 * fetches, checks and records a package. Other tests switch Windows Update off by policy, make it
 * time out or disable online search, and check that the scan falls back to the local store.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using TreiberPilot.Hardware;
using TreiberPilot.Sources;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>
/// Shares the "Machine" xUnit collection, so it never runs in parallel with other classes in it.
/// </summary>
[Collection("Machine")]
public sealed class SourcesTests
{
    /// <summary>
    /// The signer name given to every seeded store driver and, in the download test, to the
    /// catalog.
    /// </summary>
    private const string Whql = "Microsoft Windows Hardware Compatibility Publisher";

    /// <summary>
    /// Every device is present with zero status flags. The problem code defaults to 0.
    /// </summary>
    private static RawDeviceRecord Device(string id, string hardwareId, string className, string? inf, string? version, string? provider, uint problem = 0) => new()
    {
        InstanceId = id,
        Description = "Gerät " + id,
        HardwareIds = [hardwareId],
        ClassName = className,
        InfName = inf,
        DriverVersion = version,
        DriverProvider = provider,
        IsPresent = true,
        StatusFlags = 0,
        ProblemCode = problem,
    };

    /// <summary>A graphics card, a network card and a USB device without driver, with offers for each.</summary>
    internal static void FillMachine(MachineFolder machine)
    {
        // The GPU carries both its full and its shorter hardware ID. The USB device has no INF,
        // version or provider, and problem code 28.
        machine.Write(MachineFolder.DevicesFile, new[]
        {
            Device("GPU", @"PCI\VEN_10DE&DEV_2484&SUBSYS_146710DE", "Display", "oem12.inf", "31.0.15.4601", "NVIDIA")
                with { HardwareIds = [@"PCI\VEN_10DE&DEV_2484&SUBSYS_146710DE", @"PCI\VEN_10DE&DEV_2484"] },
            Device("NIC", @"PCI\VEN_8086&DEV_15F3", "Net", "oem3.inf", "1.0.0.0", "Intel"),
            Device("USB", @"USB\VID_1234&PID_5678", "USB", null, null, null, problem: 28),
        });
        // oem12 and oem3 are the installed packages. oem5 is a newer store package for the same
        // network hardware ID, which gives the local update for the NIC.
        machine.Write(MachineFolder.DriverStoreFile, new[]
        {
            new StoreDriver { PublishedName = "oem12.inf", OriginalName = "nv_dispi.inf", Provider = "NVIDIA", ClassName = "Display",
                Version = "31.0.15.4601", SignerName = Whql, HardwareIds = [@"PCI\VEN_10DE&DEV_2484&SUBSYS_146710DE"] },
            new StoreDriver { PublishedName = "oem3.inf", OriginalName = "e2f.inf", Provider = "Intel", ClassName = "Net",
                Version = "1.0.0.0", SignerName = Whql, HardwareIds = [@"PCI\VEN_8086&DEV_15F3"] },
            new StoreDriver { PublishedName = "oem5.inf", OriginalName = "e2f.inf", Provider = "Intel", ClassName = "Net",
                Version = "1.2.0.0", SignerName = Whql, HardwareIds = [@"PCI\VEN_8086&DEV_15F3"] },
        });
        // A first argument of false lets the search run. One offer matches the USB device, and the
        // other matches no seeded device.
        machine.Write(FolderWindowsUpdateSearcher.File, new FolderWindowsUpdateSearcher.State(false,
        [
            new WindowsUpdateDriverInfo("Contoso - USB - 2.0.0.1", Guid.NewGuid().ToString(), @"USB\VID_1234&PID_5678",
                "Contoso", "Contoso", null, "USB", new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero), null),
            new WindowsUpdateDriverInfo("Fabrikam - Maus - 9.0", Guid.NewGuid().ToString(), @"HID\VID_9999", "Fabrikam", null, null, null, null, null),
        ]));
        Directory.CreateDirectory(Path.Combine(machine.Path, NvidiaServerStandIn.FilesFolder));
        File.WriteAllBytes(Path.Combine(machine.Path, NvidiaServerStandIn.FilesFolder, "546.33-desktop.exe"), [1, 2, 3]);
        // The offer's "2484" matches DEV_2484 of the GPU, and its file is the 3-byte file written
        // just above.
        machine.Write(NvidiaServerStandIn.DriversFile, new[]
        {
            new NvidiaServerStandIn.Offer("2484", "546.33", "GeForce Game Ready Driver", new DateTimeOffset(2023, 12, 12, 0, 0, 0, TimeSpan.Zero), true, "546.33-desktop.exe"),
        });
    }

    [Fact]
    public async Task ScanFindsLocalWindowsUpdateAndNvidiaDriversAndRecordsTheScan()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        FillMachine(host.Machine);

        var scan = await host.Get<IDriverScanService>().ScanAsync(CancellationToken.None);

        Assert.Empty(scan.Errors);
        Assert.All(scan.SourceStatuses, s => Assert.Equal(DriverSourceState.Searched, s.State));
        var gpu = scan.Find("GPU")!;
        // The offer 546.33 is expected as version 31.0.15.4633, which is newer than the installed
        // 31.0.15.4601.
        Assert.Equal((DriverStatus.UpdateAvailable, "NVIDIA", "31.0.15.4633"), (gpu.Status, gpu.Candidate!.Source, gpu.Candidate.Version));
        Assert.Equal(new Uri("https://us.download.nvidia.com/Windows/546.33/546.33-desktop.exe"), gpu.Candidate.DownloadUri);
        var nic = scan.Find("NIC")!;
        Assert.Equal((DriverStatus.UpdateAvailable, "oem5.inf"), (nic.Status, nic.Candidate!.PublishedName));
        var usb = scan.Find("USB")!;
        Assert.Equal((DriverStatus.Missing, "Windows Update", "2.0.0.1"), (usb.Status, usb.Candidate!.Source, usb.Candidate.Version));
        Assert.Equal(["GPU", "NIC", "USB"], scan.Recommendations.Select(r => r.Device.Id).Order());

        var history = await host.Get<IScanHistoryRepository>().GetRecentAsync(1, CancellationToken.None);
        // Three devices scanned and three updates counted, the missing USB device included. One of
        // them is missing.
        Assert.Equal((3, 3, 1), (history[0].DevicesScanned, history[0].UpdatesFound, history[0].MissingFound));
        Assert.Equal(2, await host.Get<IDriverCatalogRepository>().CountAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadedPackageIsCheckedReleasedAndRecordedUnlessRefused()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        FillMachine(host.Machine);
        // An offer from a newer release branch than the installed 31.0.15.4601 (546.01).
        host.Machine.Write(NvidiaServerStandIn.DriversFile, new[]
        {
            new NvidiaServerStandIn.Offer("2484", "566.36", "GeForce Game Ready Driver", new DateTimeOffset(2024, 12, 5, 0, 0, 0, TimeSpan.Zero), true, "566.36-desktop.exe"),
        });
        // The INF is rewritten to DEV_2484 and DriverVer 32.0.15.6636, so it matches both the GPU
        // and the 566.36 candidate.
        byte[] inf = Encoding.UTF8.GetBytes(SecurityTests.Inf.Replace("2684", "2484").Replace("32.0.15.6094", "32.0.15.6636")),
            cat = "catalog"u8.ToArray(), sys = "driver"u8.ToArray();
        var files = Path.Combine(host.Machine.Path, NvidiaServerStandIn.FilesFolder);
        var package = File.ReadAllBytes(SecurityTests.Zip(host.Root,
            ("Display.Driver/nv.inf", inf), ("Display.Driver/nv.cat", cat), ("Display.Driver/nvlddmkm.sys", sys)));
        File.WriteAllBytes(Path.Combine(files, "566.36-desktop.exe"), package);
        // The truncated copy is also signed by the vendor signer, so it can only fail as damaged
        // during extraction.
        File.WriteAllBytes(Path.Combine(files, "kaputt.exe"), package[..(package.Length / 2)]);
        host.Machine.Write(MachineFolder.SignaturesFile, new SignatureList
        {
            Files = [new(SecurityTests.Sha(package), "NVIDIA Corporation"), new(SecurityTests.Sha(package[..(package.Length / 2)]), "NVIDIA Corporation"),
                new(SecurityTests.Sha(cat), Whql)],
            Catalogs = [new(SecurityTests.Sha(cat), [SecurityTests.Sha(inf), SecurityTests.Sha(sys)])],
        });
        var scan = await host.Get<IDriverScanService>().ScanAsync(CancellationToken.None);
        var gpu = scan.Find("GPU")!;
        var downloads = host.Get<IDriverDownloadService>();

        var result = await downloads.DownloadAsync(gpu.Candidate!, gpu.Device, null, CancellationToken.None);

        Assert.Equal("32.0.15.6636", gpu.Candidate!.Version);
        Assert.True(result.Outcome == OperationOutcome.Succeeded, result.ErrorMessage);
        Assert.StartsWith(host.Paths.DownloadsDirectory, result.PackagePath);
        Assert.Equal(package, File.ReadAllBytes(result.PackagePath!));
        Assert.True(File.Exists(result.Verification!.InfPath));

        // Only the host differs from the valid candidate, and the refusal names the host.
        var foreign = gpu.Candidate! with { DownloadUri = new Uri("https://nvidia.example.com/566.36-desktop.exe") };
        Assert.Contains("gehört nicht zu NVIDIA", (await downloads.DownloadAsync(foreign, gpu.Device, null, CancellationToken.None)).ErrorMessage);

        var truncated = gpu.Candidate! with { VendorVersion = "546.34", DownloadUri = new Uri("https://us.download.nvidia.com/Windows/546.34/kaputt.exe") };
        var broken = await downloads.DownloadAsync(truncated, gpu.Device, null, CancellationToken.None);
        Assert.Equal(OperationOutcome.Failed, broken.Outcome);
        Assert.StartsWith("Blockiert: Das Paket ist beschädigt", broken.ErrorMessage);

        var records = await host.Get<IDownloadRepository>().GetRecentAsync(5, CancellationToken.None);
        // Newest record first. The host refusal left no record, only the blocked and the verified
        // download did.
        Assert.Equal(["Blocked", "Verified"], records.Select(r => r.Status));
    }

    [Fact]
    public async Task WindowsUpdatePolicyAndOfflineSwitchLeaveTheScanLocal()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        FillMachine(host.Machine);
        // A first argument of true makes the searcher report a policy restriction.
        host.Machine.Write(FolderWindowsUpdateSearcher.File, new FolderWindowsUpdateSearcher.State(true, []));

        var refused = await host.Get<IDriverScanService>().ScanAsync(CancellationToken.None);

        var windowsUpdate = refused.SourceStatuses.Single(s => s.SourceName == WindowsUpdateDriverSource.Name);
        Assert.Equal(DriverSourceState.Unavailable, windowsUpdate.State);
        Assert.Contains(refused.Errors, e => e.StartsWith("Windows Update:", StringComparison.Ordinal));
        Assert.Equal(OperationOutcome.PartiallySucceeded, refused.Outcome);
        Assert.Equal(DriverStatus.Missing, refused.Find("USB")!.Status);
        // Without Windows Update nothing offers a driver for the USB device.
        Assert.Null(refused.Find("USB")!.Candidate);

        using (var answer = new ManualResetEventSlim())
        using (var slow = new TestHost(s => s.Replace(ServiceDescriptor.Singleton<IDriverSource>(_ => new WindowsUpdateDriverSource(
            new SilentWindowsUpdate(answer), NullLogger<WindowsUpdateDriverSource>.Instance, TimeSpan.FromMilliseconds(1)))), withWindowsStandIns: true))
        {
            await slow.InitializedAsync();
            FillMachine(slow.Machine);
            var timedOut = await slow.Get<IDriverScanService>().ScanAsync(CancellationToken.None);
            // Releases the searcher still blocked in SearchDrivers, so its thread ends before the
            // host and the event are disposed.
            answer.Set();
            Assert.Equal(OperationOutcome.PartiallySucceeded, timedOut.Outcome);
            Assert.Contains(timedOut.Errors, e => e.StartsWith("Windows Update: Windows Update hat nicht rechtzeitig", StringComparison.Ordinal));
        }

        var settings = host.Get<ISettingsService>();
        await settings.SaveAsync(AppSettings.Default with { AllowOnlineDriverSearch = false }, CancellationToken.None);
        var local = await host.Get<IDriverScanService>().ScanAsync(CancellationToken.None);

        // With online search off, every source is Disabled rather than failed, and no errors are
        // reported.
        Assert.All(local.SourceStatuses, s => Assert.Equal(DriverSourceState.Disabled, s.State));
        Assert.Empty(local.Errors);
        // The GPU is Current without its online offer, while the NIC still gets oem5 from the
        // local store.
        Assert.Equal(DriverStatus.Current, local.Find("GPU")!.Status);
        Assert.Equal(DriverStatus.UpdateAvailable, local.Find("NIC")!.Status);
    }

    /// <summary>A Windows Update that answers only when the test lets it, after the source has stopped waiting.</summary>
    private sealed class SilentWindowsUpdate(ManualResetEventSlim answer) : IWindowsUpdateDriverSearcher
    {
        /// <summary>
        /// Reports no policy restriction, so the source goes on to search.
        /// </summary>
        public string? GetPolicyRestriction() => null;

        public IReadOnlyList<WindowsUpdateDriverInfo> SearchDrivers()
        {
            // Blocks until the test sets the event.
            answer.Wait();
            return [];
        }
    }

    [Fact]
    public void WindowsUpdateOffersMapToTheirDevicesOnly()
    {
        // Every device shares the compatible ID PCI\CC_0200. present false makes the status
        // NotPresent.
        HardwareDevice Present(string id, string hardwareId, bool present = true) => new()
        {
            Id = id, HardwareIds = [hardwareId], CompatibleIds = [@"PCI\CC_0200"],
            Status = present ? DeviceStatus.Working : DeviceStatus.NotPresent,
        };
        var offers = new[]
        {
            new WindowsUpdateDriverInfo("Intel - Net - (26.1.0.3)", "0d1c2b3a-0000-0000-0000-000000000001", @" pci\cc_0200 ", "Intel", null, null, "Net", null, new Uri("http://intel.example/")),
            new WindowsUpdateDriverInfo("Intel - Net - neu", "kein-guid", @"PCI\VEN_8086&DEV_1", null, "Intel Corp", null, null, null, new Uri("https://intel.example/")),
        };

        // The first offer matches device A through the compatible ID, although its text is lower
        // case and padded with spaces. The second offer matches through the hardware ID. Device B
        // is not present and gets no entry.
        var map = WindowsUpdateDriverSource.Map([Present("A", @"PCI\VEN_8086&DEV_1"), Present("B", @"PCI\VEN_8086&DEV_1", present: false)], offers);

        var candidates = map["A"];
        Assert.False(map.ContainsKey("B"));
        // The version comes from the parentheses in the title. The manufacturer comes from the
        // first name field. A GUID ID is kept, and the http link yields no source URI.
        Assert.Equal(("26.1.0.3", "Intel", "0d1c2b3a-0000-0000-0000-000000000001", null), (candidates[0].Version, candidates[0].Manufacturer, candidates[0].WindowsUpdateId, candidates[0].OfficialSourceUri));
        // A title without a version gives "". The manufacturer falls back to the second name
        // field. "kein-guid" gives a null ID, and the https link is kept.
        Assert.Equal(("", "Intel Corp", null, "https://intel.example/"), (candidates[1].Version, candidates[1].Manufacturer, candidates[1].WindowsUpdateId, candidates[1].OfficialSourceUri?.OriginalString));
    }
}
