// Plain stand-ins for the Windows facilities around the service: the service control manager
// (IServiceControl of the app: the stand-in service is there and answers on the pipe), the check of
// the pipe's caller (IPipeClientVerifier: off Windows every local caller is the app), and System
// Restore (IRestorePointService: there is none on this machine).
using System.IO.Pipes;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;
using TreiberPilot.Service.Installation;
using TreiberPilot.Service.Ipc;

namespace TreiberPilot.Stubs;

public sealed class StandInServiceControl : IServiceControl
{
    public InstallationServiceState Query() => InstallationServiceState.Running;

    public bool Start() => true;

    public ServiceInstance? RunningInstance() => null;
}

public sealed class StandInPipeClientVerifier : IPipeClientVerifier
{
    public string? Verify(NamedPipeServerStream pipe) => null;
}

public sealed class StandInRestorePointService : IRestorePointService
{
    public string TryCreate(string description) => "Kein Wiederherstellungspunkt: Dieser PC hat keine Systemwiederherstellung.";
}
