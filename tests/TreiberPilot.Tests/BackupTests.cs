using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Hardware;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, never in parallel.
/// </summary>
[Collection("Machine")]
public sealed class BackupTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>SourcesTests' machine plus a device on an inbox driver, with files for every store package.</summary>
    private static async Task<(IDriverBackupService Backup, List<DriverEntry> Entries)> FillAsync(TestHost host)
    {
        await host.InitializedAsync();
        SourcesTests.FillMachine(host.Machine);
        var devices = host.Machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile)!;
        // netrasa.inf is not an oemN.inf name and is not added to the store, so this device stays
        // on an inbox driver; it gives the backup one entry to skip.
        devices.Add(new RawDeviceRecord { InstanceId = "WAN", Description = "WAN Miniport", HardwareIds = ["ms_ndiswanip"], ClassName = "Net",
            InfName = "netrasa.inf", DriverVersion = "10.0.1", IsPresent = true, StatusFlags = 0 });
        host.Machine.Write(MachineFolder.DevicesFile, devices);
        foreach (var driver in host.Machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile)!)
        {
            var folder = driver.FilesPath(host.Machine);
            Directory.CreateDirectory(Path.Combine(folder, "x64"));
            // Each package gets two files: its INF, under its original name, and a .sys file in
            // x64. The .sys text includes the version, so the packages differ in content. Both
            // files are written before Publish is called.
            File.WriteAllText(Path.Combine(folder, driver.OriginalName), "[Version]");
            File.WriteAllText(Path.Combine(folder, "x64", driver.PublishedName + ".sys"), "Treiber " + driver.Version);
            driver.Publish(host.Machine);
        }

        var inventory = await host.Get<IDriverInventoryService>().RefreshAsync(None);
        return (host.Get<IDriverBackupService>(), inventory.Entries.Where(e => e.Driver is not null).OrderBy(e => e.Device.Id).ToList());
    }

    /// <summary>
    /// Flipping the lowest bit of the first byte changes the content but keeps the length, so only
    /// a checksum comparison notices. For example, "[Version]" becomes "ZVersion]". The file must
    /// not be empty, or indexing byte 0 throws.
    /// </summary>
    internal static void Flip(string file)
    {
        var bytes = File.ReadAllBytes(file);
        bytes[0] ^= 1;
        File.WriteAllBytes(file, bytes);
    }

    [Fact]
    public async Task BackupSavesThirdPartyPackagesSkipsInboxDriversAndFindsAndVerifiesThemAgain()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        var (backup, entries) = await FillAsync(host);
        // GPU and NIC come from SourcesTests.FillMachine, and WAN was added by FillAsync; the
        // order follows the OrderBy on device ID.
        Assert.Equal(["GPU", "NIC", "WAN"], entries.Select(e => e.Device.Id));

        var result = await backup.BackupAsync(entries, host.Paths.BackupsDirectory, null, None);

        Assert.Equal(OperationOutcome.Succeeded, result.Outcome);
        // Items keep the order of the entries: the two third-party packages succeed, and WAN is
        // skipped with a message containing "Bordtreiber".
        Assert.Equal([BackupItemState.Succeeded, BackupItemState.Succeeded, BackupItemState.Skipped], result.Items.Select(i => i.State));
        Assert.Contains("Bordtreiber", result.Items[2].Message);
        var found = await backup.FindBackupsAsync(host.Paths.BackupsDirectory, None);
        // Order() makes the check independent of the order FindBackupsAsync returns. Ordinal
        // string order puts "oem12.inf" before "oem3.inf".
        Assert.Equal(["oem12.inf", "oem3.inf"], found.Select(b => b.Manifest.PublishedInfName).Order());
        var nic = found.Single(b => b.Manifest.PublishedInfName == "oem3.inf");
        // Manifest paths are relative to the backup folder and use forward slashes. They list the
        // two files FillAsync wrote for the package.
        Assert.Equal(["e2f.inf", "x64/oem3.inf.sys"], nic.Manifest.Files.Select(f => f.Path));
        Assert.Equal(("Intel", "1.0.0.0", @"PCI\VEN_8086&DEV_15F3"), (nic.Manifest.Provider, nic.Manifest.Version, nic.Manifest.HardwareIds[0]));
        foreach (var b in found)
        {
            Assert.True((await backup.VerifyAsync(b.Folder, None)).IsIntact);
        }
        var records = await host.Get<IDriverBackupRepository>().GetRecentAsync(5, None);
        // One record per saved package, each counting its INF and its .sys file.
        Assert.Equal([("Verified", 2), ("Verified", 2)], records.Select(r => (r.VerificationStatus, r.FileCount)));

        Flip(Path.Combine(nic.Folder, "x64", "oem3.inf.sys"));
        var changed = await backup.VerifyAsync(nic.Folder, None);

        Assert.False(changed.IsIntact);
        // The changed file is named with its manifest path under the checksum check.
        Assert.Equal(("Prüfsummen", "Verändert: x64/oem3.inf.sys"), (changed.FirstFailure!.Name, changed.FirstFailure.Details));
    }

    [Fact]
    public async Task FailedExportsAreRecordedWithoutAFolderAndChecksNameMissingAndForeignFiles()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        var (backup, entries) = await FillAsync(host);
        host.Machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile)!.Single(d => d.PublishedName == "oem12.inf").DeleteFiles(host.Machine);
        var target = Path.Combine(host.Root, "Ziel");

        // Only GPU and NIC are passed, so one failure beside one success makes the outcome partial
        // rather than failed.
        var result = await backup.BackupAsync(entries.Take(2).ToList(), target, null, None);

        Assert.Equal(OperationOutcome.PartiallySucceeded, result.Outcome);
        var failed = result.Items.Single(i => i.State == BackupItemState.Failed);
        Assert.Equal("Gerät GPU", failed.DeviceName);
        Assert.Null(failed.Folder);
        Assert.Contains("cannot find the file", failed.Message);
        // Only the NIC backup created a folder; the failed item has none.
        var folder = Assert.Single(Directory.GetDirectories(target));
        var records = await host.Get<IDriverBackupRepository>().GetRecentAsync(5, None);
        // The failed export is still recorded, with zero files.
        Assert.Equal([("Verified", 2), ("Failed", 0)], records.Select(r => (r.VerificationStatus, r.FileCount)));
        // A relative target path fails the whole run.
        Assert.Equal(OperationOutcome.Failed, (await backup.BackupAsync(entries, "relativ", null, None)).Outcome);

        // The same files as a delivery: backup/<name>/manifest.json.
        var delivery = Path.Combine(host.Root, "Lieferung");
        // A single backup folder on its own lacks the delivery layout, so the package-set check
        // fails first.
        Assert.Equal("Paketsatz", (await backup.VerifyExportedPackageAsync(folder, None)).FirstFailure?.Name);
        // Rebuild the delivery layout by hand: delivery/backup/nic, with the manifest renamed to
        // manifest.json.
        var package = Path.Combine(delivery, "backup", "nic");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        Directory.Move(folder, package);
        File.Move(Path.Combine(package, DriverBackupManifest.FileName), Path.Combine(package, "manifest.json"));
        // An extra file only adds a warning as the last check; the package still counts as intact.
        File.WriteAllText(Path.Combine(package, "liesmich.txt"), "");
        var hint = await backup.VerifyExportedPackageAsync(delivery, None);
        Assert.True(hint.IsIntact);
        Assert.Equal(("nic: Weitere Dateien", PackageCheckState.Warning), (hint.Checks[^1].Name, hint.Checks[^1].State));

        // Removing a file the manifest lists turns the files check into a failure.
        File.Delete(Path.Combine(package, "e2f.inf"));
        Assert.Equal("nic: Dateien", (await backup.VerifyExportedPackageAsync(delivery, None)).FirstFailure?.Name);
    }

    [Fact]
    public async Task ImportTakesIntactBackupsFromAFolderAndRefusesDamagedOnes()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        var (backup, entries) = await FillAsync(host);
        var stick = Path.Combine(host.Root, "USB");
        // All three entries are backed up; WAN is skipped, so the stick holds the GPU and NIC
        // backups.
        await backup.BackupAsync(entries, stick, null, None);
        var nic = (await backup.FindBackupsAsync(stick, None)).Single(b => b.Manifest.PublishedInfName == "oem3.inf");
        // Only the stick copy of the NIC INF is damaged, so import should take GPU and refuse NIC.
        Flip(Path.Combine(nic.Folder, "e2f.inf"));
        var import = Path.Combine(host.Paths.BackupsDirectory, "Import");

        var result = await backup.ImportAsync(stick, import, None);

        Assert.Equal(OperationOutcome.PartiallySucceeded, result.Outcome);
        Assert.Equal("Nicht importiert: Verändert: e2f.inf", result.Items.Single(i => i.State == BackupItemState.Failed).Message);
        var imported = Assert.Single(await backup.FindBackupsAsync(host.Paths.BackupsDirectory, None));
        // The imported backup lies directly under the import folder and keeps oem12.inf as its
        // published name.
        Assert.Equal(("oem12.inf", import), (imported.Manifest.PublishedInfName, Path.GetDirectoryName(imported.Folder)));
        Assert.True((await backup.VerifyAsync(imported.Folder, None)).IsIntact);
        Assert.Single(Directory.GetDirectories(import));

        // Backups already inside the import folder are not imported again.
        Assert.Equal(OperationOutcome.Failed, (await backup.ImportAsync(host.Paths.BackupsDirectory, import, None)).Outcome);
    }
}
