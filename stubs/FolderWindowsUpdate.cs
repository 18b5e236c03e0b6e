// Stands in for the Windows Update Agent (WuaDriverSearcher in the app, WuaDriverInstaller in the
// service): the driver offers in the machine folder's windows-update.json, its policy switch "no
// drivers through Windows Update", and an install that puts the offered version on the devices
// whose IDs name the offer's hardware ID.
using TreiberPilot.Hardware;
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
            var devices = machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile) ?? [];
            machine.Write(MachineFolder.DevicesFile, devices.Select(d => d.IsPresent
                && (d.HardwareIds ?? []).Concat(d.CompatibleIds ?? []).Contains(offer.HardwareId, StringComparer.OrdinalIgnoreCase)
                    ? d with { DriverVersion = WindowsUpdateDriverSource.VersionFromTitle(offer.Title), DriverProvider = offer.Provider, ProblemCode = 0 }
                    : d).ToList());
            return Task.FromResult(new WindowsUpdateStepResult(Succeeded, 0));
        }

        public void Dispose()
        {
        }
    }
}
