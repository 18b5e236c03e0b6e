// Starts the TreiberPilot service off Windows: the host is built exactly as the service's Program
// builds it (ServiceHost.ConfigureServices), with its folders and the minidump folder inside the
// machine folder and the Windows facilities replaced by the stand-ins of stubs/.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TreiberPilot.Service;
using TreiberPilot.Service.Installation;

namespace TreiberPilot.Stubs;

public static class ServiceStandInHost
{
    public const string MinidumpFolder = "Minidump";

    public static IHost Build(MachineFolder machine)
    {
        var builder = Host.CreateApplicationBuilder();
        ServiceHost.ConfigureServices(builder.Services,
            new ServicePaths(Path.Combine(machine.Path, "Dienst"), Path.Combine(machine.Path, MinidumpFolder)));
        builder.Services.AddWindowsStandIns(machine);
        return builder.Build();
    }

    public static async Task<int> RunAsync(MachineFolder machine)
    {
        using var host = Build(machine);
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }
}
