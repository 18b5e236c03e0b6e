// Stand-ins for the registry and DXGI reads of SystemInformationService and GamingInfoService:
// what the machine folder's system.json and gaming.json say.
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Stubs;

public sealed class FolderSystemInformationService(MachineFolder machine) : ISystemInformationService
{
    public Task<SystemInformation> GetSystemInformationAsync(CancellationToken cancellationToken) =>
        Task.FromResult(machine.Read<SystemInformation>(MachineFolder.SystemFile) ?? new SystemInformation());
}

public sealed class FolderGamingInfoService(MachineFolder machine) : IGamingInfoService
{
    public Task<GamingInfo> GetAsync(CancellationToken cancellationToken) =>
        Task.FromResult(machine.Read<GamingInfo>(MachineFolder.GamingFile)
            ?? new GamingInfo([], new Direct3DInfo(null, null, null, ""), []));
}
