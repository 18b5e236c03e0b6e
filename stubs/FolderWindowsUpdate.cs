// Stands in for the Windows Update Agent (WuaDriverSearcher): the driver offers in the machine
// folder's windows-update.json, and its policy switch "no drivers through Windows Update".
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
