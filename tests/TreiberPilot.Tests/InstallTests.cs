/*
 * Runs installs, restores and reverts against a machine folder prepared by FillMachine: two
 * versions of one network driver in the store, the device on the newer one, and a Windows Update
 * offer for 1.3.0.0. Most requests go through PipeDriverInstallationClient to the service built by
 * ServiceStandInHost, which is started before the calls and stopped before the assertions. Two
 * tests call the service's pipelines directly. Results are checked by reading the device back from
 * the machine folder. The last test calls DriverInstallPipeline.Evaluate directly to fix how an
 * exit code and the device state combine into an outcome.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Hardware;
using TreiberPilot.Ipc;
using TreiberPilot.Security;
using TreiberPilot.Service.Installation;
using TreiberPilot.Sources;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>Installs, restores and reverts in the service, as its start composes it, through the real pipe.</summary>
[Collection("Machine")]
public sealed class InstallTests
{
    /// <summary>
    /// The inf, the store entries, the device and the update offer all use this one hardware id, so
    /// they all refer to the same adapter.
    /// </summary>
    private const string Nic = @"PCI\VEN_8086&DEV_15F3";

    /// <summary>
    /// Only the DriverVer version varies. The hardware id, the catalog e2f.cat and the file e2f.sys
    /// are the same in every version.
    /// </summary>
    private static string Inf(string version) => $"""
        [Version]
        Class=Net
        DriverVer=01/01/2024,{version}
        CatalogFile=e2f.cat
        [Manufacturer]
        %Intel%=Intel,NTamd64
        [Intel.NTamd64]
        %Nic%=Section, {Nic}
        [SourceDisksNames]
        1=%Disk%,,,""
        [SourceDisksFiles]
        e2f.sys=1
        [Strings]
        Intel="Intel"
        Nic="Ethernet"
        Disk="Disk"
        """;

    /// <summary>Version 1.0.0.0 (oem3.inf) and 1.2.0.0 (oem5.inf) of one driver in the store, the device on 1.2.0.0.</summary>
    private static void FillMachine(MachineFolder machine)
    {
        var signatures = new List<FileSignature>();
        var store = new List<StoreDriver>();
        // For each version this writes inf, catalog and driver file into the entry's files folder,
        // then publishes the entry.
        foreach (var (published, version) in new[] { ("oem3.inf", "1.0.0.0"), ("oem5.inf", "1.2.0.0") })
        {
            var driver = new StoreDriver { PublishedName = published, OriginalName = "e2f.inf", Provider = "Intel", ClassName = "Net", Version = version, HardwareIds = [Nic] };
            var files = Directory.CreateDirectory(driver.FilesPath(machine)).FullName;
            // The catalog text includes the version, so each package has its own hash in the
            // signature list.
            var catalog = Encoding.UTF8.GetBytes("Katalog " + version);
            File.WriteAllText(Path.Combine(files, "e2f.inf"), Inf(version));
            File.WriteAllBytes(Path.Combine(files, "e2f.cat"), catalog);
            File.WriteAllText(Path.Combine(files, "e2f.sys"), "Treiber " + version);
            driver.Publish(machine);
            // Each catalog's SHA hash is paired with SecurePackageValidator.WhqlSigner.
            signatures.Add(new FileSignature(SecurityTests.Sha(catalog), SecurePackageValidator.WhqlSigner));
            store.Add(driver);
        }

        machine.Write(MachineFolder.SignaturesFile, new SignatureList { Files = signatures });
        machine.Write(MachineFolder.DriverStoreFile, store);
        machine.Write(MachineFolder.DevicesFile, new[]
        {
            new RawDeviceRecord
            {
                InstanceId = "NIC", Description = "Ethernet", HardwareIds = [Nic], CompatibleIds = [@"PCI\CC_0200"], ClassName = "Net",
                InfName = "oem5.inf", DriverVersion = "1.2.0.0", DriverProvider = "Intel", IsPresent = true, StatusFlags = 0,
            },
        });
        // The offer's update id and hardware id are the ones the Windows Update requests in these
        // tests use.
        machine.Write(FolderWindowsUpdateSearcher.File, new FolderWindowsUpdateSearcher.State(false,
            [new WindowsUpdateDriverInfo("Intel - Net - 1.3.0.0", "6f1c2b3a-0000-0000-0000-000000000001", Nic, "Intel", null, null, "Net", null, null)]));
    }

    /// <summary>
    /// Reads the single record fresh on every call, so it reflects what the service has written
    /// since.
    /// </summary>
    private static HardwareDevice Device(MachineFolder machine) =>
        HardwareDetectionService.ToDevice(new FolderDeviceDataSource(machine).ReadDevices(CancellationToken.None).Single());

    private static PipeDriverInstallationClient Client() => new(new StandInServiceControl(), NullLogger<PipeDriverInstallationClient>.Instance);

    [Fact]
    public async Task RestoringABackupPutsTheBackedUpVersionBack()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        FillMachine(host.Machine);
        var older = new HardwareDevice
        {
            Id = "NIC", DeviceInstanceId = "NIC", DeviceName = "Ethernet", HardwareIds = [Nic], InfName = "oem3.inf", DriverVersion = "1.0.0.0",
            Status = DeviceStatus.Working,
        };
        var backup = await host.Get<IDriverBackupService>().BackupAsync(
            [new DriverEntry(older, new InstalledDriver { DeviceId = "NIC", InfName = "oem3.inf", Version = "1.0.0.0", Provider = "Intel" })],
            Path.Combine(host.Root, "Sicherungen"), null, CancellationToken.None);
        using var service = ServiceStandInHost.Build(host.Machine);
        await service.StartAsync();
        var progress = new List<string>();

        // The restore uses the folder of the only backup item. SyncProgress collects progress
        // texts as they arrive.
        var result = await Client().RestoreBackupAsync(new DriverRestoreRequest(backup.Items.Single().Folder!, "NIC", "Ethernet"),
            new SyncProgress(progress.Add), CancellationToken.None);
        await service.StopAsync();

        // The result message doubles as the failure text, so a refused restore shows its reason.
        Assert.True(result.Outcome == OperationOutcome.Succeeded, result.Message);
        var restored = Device(host.Machine);
        Assert.Equal(("oem3.inf", "1.0.0.0"), (restored.InfName, restored.DriverVersion));
        // A BackupPath is returned even for a restore.
        Assert.NotNull(result.BackupPath);
        Assert.Contains(progress, p => p.StartsWith("Sicherung wird geprüft", StringComparison.Ordinal));
    }

    [Fact]
    public async Task RevertingAnInstallationReinstallsTheEarlierDriverAndRemovesTheNewOne()
    {
        using var host = new TestHost();
        FillMachine(host.Machine);
        using var service = ServiceStandInHost.Build(host.Machine);
        // Behind the licence gate: the Windows Update install as the service's pipeline runs it.
        var installed = await service.Services.GetRequiredService<IWindowsUpdateInstallPipeline>().RunAsync(new InstallWindowsUpdateRequest(
            "6f1c2b3a-0000-0000-0000-000000000001", "NIC", "Ethernet", Nic, "1.3.0.0", "Intel - Net - 1.3.0.0"), _ => Task.CompletedTask, CancellationToken.None);
        Assert.True(installed.Outcome == OperationOutcome.Succeeded, installed.Message);
        Assert.Equal(("oem6.inf", "1.3.0.0"), (Device(host.Machine).InfName, Device(host.Machine).DriverVersion));
        await service.StartAsync();
        var client = Client();

        var changed = await client.RevertInstallationAsync(new InstallationRevertRequest("NIC", "Ethernet", "1.1.0.0", installed.BackupPath), null, CancellationToken.None);
        var result = await client.RevertInstallationAsync(new InstallationRevertRequest("NIC", "Ethernet", "1.3.0.0", installed.BackupPath), null, CancellationToken.None);
        await service.StopAsync();

        Assert.StartsWith("Auf dem Gerät ist nicht mehr Version 1.1.0.0 aktiv", changed.Message);
        Assert.True(result.Outcome == OperationOutcome.Succeeded, result.Message);
        Assert.Equal(("oem5.inf", "1.2.0.0"), (Device(host.Machine).InfName, Device(host.Machine).DriverVersion));
        Assert.DoesNotContain(host.Machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile)!, d => d.PublishedName == "oem6.inf");
    }

    [Fact]
    public async Task InstallsWithoutALicenceAreRefusedAndChangeNothing()
    {
        using var host = new TestHost();
        FillMachine(host.Machine);
        // The devices file text is captured so it can be compared after the refused calls.
        var devices = File.ReadAllText(Path.Combine(host.Machine.Path, MachineFolder.DevicesFile));
        var package = Path.Combine(host.Root, "paket.zip");
        File.WriteAllText(package, "Paket");
        using var service = ServiceStandInHost.Build(host.Machine);
        await service.StartAsync();
        var client = Client();

        // One downloaded package and one Windows Update offer. Both must fail with the licence
        // message.
        var package13 = new DriverCandidate { Source = "NVIDIA", Version = "1.3.0.0", HardwareId = Nic, DownloadUri = new Uri("https://us.download.nvidia.com/p.zip") };
        var update13 = new DriverCandidate { Source = DriverCandidate.WindowsUpdateSource, Version = "1.3.0.0", HardwareId = Nic, WindowsUpdateId = "6f1c2b3a-0000-0000-0000-000000000001" };
        var results = new[]
        {
            await client.InstallAsync(new InstallationRequest(package, "NIC", "Ethernet", package13), null, CancellationToken.None),
            await client.InstallAsync(new InstallationRequest("", "NIC", "Ethernet", update13), null, CancellationToken.None),
        };
        await service.StopAsync();

        Assert.All(results, r => Assert.Equal((OperationOutcome.Failed, ProFeatures.LockedMessage(ProFeature.DriverInstall)), (r.Outcome, r.Message)));
        // An identical devices file shows the refusals changed nothing on the device.
        Assert.Equal(devices, File.ReadAllText(Path.Combine(host.Machine.Path, MachineFolder.DevicesFile)));
    }

    [Fact]
    public async Task InstallPipelinesRefuseForeignPackagesAndOffers()
    {
        using var host = new TestHost();
        FillMachine(host.Machine);
        using var service = ServiceStandInHost.Build(host.Machine);
        var packages = service.Services.GetRequiredService<IDriverInstallPipeline>();
        var updates = service.Services.GetRequiredService<IWindowsUpdateInstallPipeline>();
        var real = Path.Combine(host.Root, "paket.zip");
        File.WriteAllText(real, "Paket");
        var link = Path.Combine(host.Root, "verweis.zip");
        // A symbolic link to the real package, which must be refused with a message mentioning
        // "Verweis".
        File.CreateSymbolicLink(link, real);
        // Only the package path and the offer's hardware id vary between calls.
        InstallPackageRequest Package(string path, string hardwareId) =>
            new(path, "NIC", "Ethernet", "NVIDIA", "NVIDIA", "1.3.0.0", "", hardwareId, "https://us.download.nvidia.com/p.zip");
        Task Ignore(string _) => Task.CompletedTask;

        var linked = await packages.RunAsync(Package(link, Nic), Ignore, CancellationToken.None);
        var foreign = await packages.RunAsync(Package(real, @"PCI\VEN_10DE&DEV_2484"), Ignore, CancellationToken.None);
        // The request names the compatible id PCI\CC_0200, while the stored offer is for the Nic
        // hardware id.
        var otherOffer = await updates.RunAsync(new InstallWindowsUpdateRequest("6f1c2b3a-0000-0000-0000-000000000001", "NIC", "Ethernet",
            @"PCI\CC_0200", "1.3.0.0", "Intel - Net"), Ignore, CancellationToken.None);

        Assert.Contains("Verweis", linked.Message);
        Assert.Equal("Die Hardware-ID des Angebots gehört nicht zu diesem Gerät.", foreign.Message);
        Assert.Equal("Das Update von Windows Update gilt für eine andere Hardware-ID als angefragt.", otherOffer.Message);
        // None of the three refused runs moved the device off 1.2.0.0.
        Assert.Equal("1.2.0.0", Device(host.Machine).DriverVersion);
    }

    [Fact]
    public void DeviceCheckAfterAnInstallTellsWhetherTheNewVersionTookHold()
    {
        // An Error status also gets code 10. Working devices have no code.
        HardwareDevice After(string version, DeviceStatus status = DeviceStatus.Working) =>
            new() { Id = "NIC", DriverVersion = version, Status = status, ErrorCode = status == DeviceStatus.Error ? 10 : null };

        Assert.Equal(OperationOutcome.Succeeded, DriverInstallPipeline.Evaluate("1.3.0.0", 0, After("1.3.0.0")).Outcome);
        Assert.Equal(RestartRequirement.Required, DriverInstallPipeline.Evaluate("1.3.0.0", 3010, After("1.3.0.0")).Restart);
        Assert.StartsWith("Der Treiber wurde in den Treiberspeicher aufgenommen, aber Windows hat ihn für dieses Gerät nicht ausgewählt",
            DriverInstallPipeline.Evaluate("1.3.0.0", 0, After("1.2.0.0")).Message);
        Assert.Equal(OperationOutcome.Failed, DriverInstallPipeline.Evaluate("1.3.0.0", 0, After("1.3.0.0", DeviceStatus.Error)).Outcome);
        Assert.Equal(OperationOutcome.Unknown, DriverInstallPipeline.Evaluate("1.3.0.0", 3010, After("1.2.0.0")).Outcome);
        Assert.Equal(OperationOutcome.Failed, DriverInstallPipeline.Evaluate("1.3.0.0", 1603, After("1.3.0.0")).Outcome);
    }

    /// <summary>
    /// Progress&lt;T&gt; raises Report through the synchronization context, possibly after the call
    /// has returned. This class calls the action at once, so the list is complete when the
    /// assertions run.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
