// Stands in for the Windows Update Agent (WuaDriverSearcher in the app, WuaDriverInstaller in the
// service): the driver offers in the machine folder's windows-update.json, its policy switch "no
// drivers through Windows Update", and an install that, as Windows stages an update, publishes the
// offered driver as a new package in the stand-in store and puts it on the devices whose IDs name the
// offer's hardware ID (as pnputil /add-driver /install does).
using TreiberPilot.Hardware;
using TreiberPilot.Security;
using TreiberPilot.Service.Installation;
using TreiberPilot.Sources;

namespace TreiberPilot.Stubs;

public sealed class FolderWindowsUpdateSearcher(MachineFolder machine) : IWindowsUpdateDriverSearcher
{
    public const string File = "windows-update.json";

    public sealed record State(bool ExcludeDrivers, IReadOnlyList<WindowsUpdateDriverInfo> Offers);

    public string? GetPolicyRestriction() =>
        machine.Read<State>(File)?.ExcludeDrivers == true
            ? "Treiber über Windows Update sind auf diesem PC per Richtlinie ausgeschlossen."
            : null;

    public IReadOnlyList<WindowsUpdateDriverInfo> SearchDrivers() => machine.Read<State>(File)?.Offers ?? [];
}

public sealed class FolderWindowsUpdateInstaller(MachineFolder machine) : IWindowsUpdateDriverInstaller
{
    /// <summary>Result code 2 is orcSucceeded of the Windows Update Agent.</summary>
    private const int Succeeded = 2;

    public Task<IWindowsUpdateDriverHandle?> FindAsync(string updateId, CancellationToken cancellationToken)
    {
        var offer = machine.Read<FolderWindowsUpdateSearcher.State>(FolderWindowsUpdateSearcher.File)?.Offers
            .FirstOrDefault(o => o.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<IWindowsUpdateDriverHandle?>(offer is null ? null : new Handle(machine, offer));
    }

    private sealed class Handle(MachineFolder machine, WindowsUpdateDriverInfo offer) : IWindowsUpdateDriverHandle
    {
        public WindowsUpdateOffer Offer { get; } = new(offer.UpdateId, offer.Title, offer.HardwareId, EulaAccepted: true, IsDownloaded: false);

        public Task<WindowsUpdateStepResult> DownloadAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new WindowsUpdateStepResult(Succeeded, 0));

        public Task<WindowsUpdateStepResult> InstallAsync(CancellationToken cancellationToken)
        {
            var store = machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile) ?? [];
            // The update's INF name is not offered; a package of the store for the same hardware ID gives it.
            var sibling = store.FirstOrDefault(d => d.HardwareIds.Contains(offer.HardwareId, StringComparer.OrdinalIgnoreCase));
            var driver = PnpUtilStandIn.Publish(machine, store, new StoreDriver
            {
                OriginalName = sibling?.OriginalName ?? "", Provider = offer.Provider ?? "", ClassName = offer.DriverClass ?? "",
                Version = WindowsUpdateDriverSource.VersionFromTitle(offer.Title) ?? "", Date = offer.DriverDate,
                SignerName = SecurePackageValidator.WhqlSigner, HardwareIds = [offer.HardwareId],
            }, folder: null);
            PnpUtilStandIn.Install(machine, machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile) ?? [], driver);
            return Task.FromResult(new WindowsUpdateStepResult(Succeeded, 0));
        }

        public void Dispose()
        {
        }
    }
}
