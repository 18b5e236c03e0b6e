/*
 * Runs the offline path end to end: a hardware report of this PC is saved to a folder and read
 * back, driver packages for one of its devices are put into a transfer, and the transfer is found
 * and imported. The first test checks that device IDs survive the round trip, and that a package
 * whose file changed after the transfer was written is refused while the other is imported. The
 * second checks two refusals: a report from a 32-bit system, and a transfer whose manifest names
 * another download host.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Hardware;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

[Collection("Machine")]
public sealed class OfflineTests
{
    /// <summary>
    /// Shortens the many call sites that pass no cancellation.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>NVIDIA packages for the report's graphics card, as the PC with internet downloaded them.</summary>
    private static List<OfflinePackage> Packages(string folder, ReportDevice gpu) =>
        new[] { ("546.33", "31.0.15.4633"), ("551.23", "31.0.15.5123") }.Select(p =>
        {
            // Each package file is real and holds 'Paket ' plus the vendor version, so an import
            // can be checked by its content; the candidate takes the device's first hardware ID
            // and a download URI on the vendor's host.
            var path = Path.Combine(folder, p.Item1 + "-desktop.exe");
            File.WriteAllText(path, "Paket " + p.Item1);
            return new OfflinePackage(path, new DriverCandidate
            {
                Source = "NVIDIA", Manufacturer = "NVIDIA", Version = p.Item2, VendorVersion = p.Item1, HardwareId = gpu.HardwareIds[0],
                DownloadUri = new Uri($"https://us.download.nvidia.com/Windows/{p.Item1}/{p.Item1}-desktop.exe"),
            }, gpu);
        }).ToList();

    [Fact]
    public async Task ReportOfThisPcIsReadBackAndATransferIsImportedWithoutItsTamperedPackage()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        await host.InitializedAsync();
        SourcesTests.FillMachine(host.Machine);
        // IDs as Windows gives them: an ACPI compatible ID, a USB stick volume, HID usage pages.
        var devices = host.Machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile)!;
        // The read-modify-write keeps the devices already in the file and appends these three
        // records after them.
        devices.AddRange(
        [
            new RawDeviceRecord { InstanceId = @"ACPI\PNP0303\4&1", Description = "PS/2-Tastatur", HardwareIds = [@"ACPI\PNP0303"], CompatibleIds = ["*PNP0303"], IsPresent = true, StatusFlags = 0 },
            new RawDeviceRecord { InstanceId = @"STORAGE\VOLUME\_??_USBSTOR#DISK&VEN_SANDISK&PROD_ULTRA&REV_1.00#4C53&0#{53F56307-B6BF-11D0-94F2-00A0C91EFB8B}",
                Description = "Volume", HardwareIds = [@"STORAGE\Volume"], IsPresent = true, StatusFlags = 0 },
            new RawDeviceRecord { InstanceId = @"HID\VID_046D&PID_C31C&MI_00\7&2", Description = "HID-Tastatur", HardwareIds = [@"HID\VID_046D&PID_C31C&MI_00"],
                CompatibleIds = ["HID_DEVICE_SYSTEM_KEYBOARD", "HID_DEVICE_UP:0001_U:0006", "HID_DEVICE"], IsPresent = true, StatusFlags = 0 },
        ]);
        host.Machine.Write(MachineFolder.DevicesFile, devices);
        host.Machine.Write(MachineFolder.SystemFile, new SystemInformation
        {
            SystemManufacturer = "Contoso", SystemModel = "Tower 7", WindowsEdition = "Windows 11 Pro", Is64BitOperatingSystem = true,
        });
        var offline = host.Get<IOfflineTransferService>();
        var stick = Path.Combine(host.Root, "USB");
        var inventory = await host.Get<IHardwareInventoryService>().GetOrRefreshAsync(None);
        var system = await host.Get<ISystemInformationService>().GetSystemInformationAsync(None);

        // The report is written into the stick folder and read straight back from the returned
        // path; its file name begins with manufacturer and model, with spaces turned into
        // underscores.
        var file = await offline.SaveReportAsync(offline.CreateReport(inventory.Devices, system), stick, None);
        var loaded = await offline.LoadReportAsync(file, None);

        Assert.Null(loaded.Error);
        Assert.StartsWith("Contoso_Tower_7-", Path.GetFileName(file));
        Assert.Equal("Windows 11 Pro", loaded.Report!.WindowsVersion);
        Assert.Equal(6, offline.ToDevices(loaded.Report).Count);
        // The colon in the HID usage-page ID must survive saving and loading.
        Assert.Contains(offline.ToDevices(loaded.Report), d => d.CompatibleIds.Contains("HID_DEVICE_UP:0001_U:0006"));

        var report = loaded.Report;
        // The device with instance id 'GPU' is taken from the loaded report, so the transfer is
        // built from what was read back, not from the in-memory inventory.
        var created = await offline.CreateTransferAsync(report, Packages(host.Root, report.Devices.Single(d => d.DeviceInstanceId == "GPU")), stick, null, None);
        Assert.Equal(OperationOutcome.Succeeded, created.Outcome);
        var transfer = Assert.Single(await offline.FindTransfersAsync(stick, None));
        // The second package's file (vendor version 551.23) is changed after the transfer was
        // written, so its checksum no longer matches the manifest.
        BackupTests.Flip(Path.Combine(transfer.Folder, transfer.Manifest.Packages[1].File));

        // Results follow the manifest's package order: the untouched first package is copied into
        // the downloads directory with its content intact, while the changed second one gets no
        // path and a checksum message.
        var imported = await offline.ImportTransferAsync(transfer, null, None);

        Assert.StartsWith(host.Paths.DownloadsDirectory, imported[0].PackagePath);
        Assert.Equal("Paket 546.33", File.ReadAllText(imported[0].PackagePath!));
        Assert.Null(imported[1].PackagePath);
        Assert.Contains("Prüfsumme stimmt nicht", imported[1].Message);
    }

    [Fact]
    public async Task ReportsOf32BitPcsAndTransfersFromForeignServersAreRefused()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        var offline = host.Get<IOfflineTransferService>();
        var gpu = new HardwareDevice
        {
            Id = "GPU", DeviceInstanceId = @"PCI\VEN_10DE&DEV_2484\4&1", DeviceName = "GeForce RTX 3070", HardwareIds = [@"PCI\VEN_10DE&DEV_2484"],
        };
        // A report from a system marked 32-bit saves without complaint; the refusal comes only on
        // loading, as an Error containing '32-Bit'.
        var report = offline.CreateReport([gpu], new SystemInformation { Is64BitOperatingSystem = false });

        var loaded = await offline.LoadReportAsync(await offline.SaveReportAsync(report, host.Root, None), None);

        Assert.Contains("32-Bit", loaded.Error);
        var stick = Path.Combine(host.Root, "USB");
        // The transfer is still created from that report so that the second refusal can be tested.
        await offline.CreateTransferAsync(report, Packages(host.Root, report.Devices[0]), stick, null, None);
        // The manifest sits in a subfolder of the stick folder, hence the recursive search; Single
        // demands exactly one.
        var manifest = Directory.GetFiles(stick, OfflineTransferManifest.FileName, SearchOption.AllDirectories).Single();
        // Swapping the download host in the manifest text makes FindTransfersAsync drop the whole
        // transfer rather than list it.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("us.download.nvidia.com", "nvidia.example.com"));
        Assert.Empty(await offline.FindTransfersAsync(stick, None));
    }
}
