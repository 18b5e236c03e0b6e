/*
 * Builds the service's dependency container: every component is a singleton, so one instance of
 * each lives as long as the container, and PipeServer is registered as a hosted service that the
 * host starts and stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Hardware;
using TreiberPilot.Security;
using TreiberPilot.Service.Installation;
using TreiberPilot.Service.Ipc;

namespace TreiberPilot.Service;

/// <summary>Registriert alles, was der Dienst braucht: Pipe, Befehlsverarbeitung, Installationen und Diagnose.</summary>
public static class ServiceHost
{
    public static IServiceCollection ConfigureServices(IServiceCollection services, ServicePaths paths)
    {
        // TryAdd keeps a TimeProvider registered before this call; the system clock is used only
        // when none exists.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(paths);
        services.AddSingleton<IDeviceDataSource, SetupApiDeviceSource>();
        services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
        services.AddTreiberPilotSecurity();
        services.AddSingleton<IPnpUtilInstaller, PnpUtilInstaller>();
        services.AddSingleton<IRestorePointService, RestorePointService>();
        services.AddSingleton<IWindowsUpdateDriverInstaller, WuaDriverInstaller>();
        services.AddSingleton<IDriverInstallPipeline, DriverInstallPipeline>();
        services.AddSingleton<IWindowsUpdateInstallPipeline, WindowsUpdateInstallPipeline>();
        services.AddSingleton<IDriverRestorePipeline, DriverRestorePipeline>();
        services.AddSingleton<IServiceDiagnostics, ServiceDiagnostics>();
        services.AddSingleton<ILicenseGate, LicenseGate>();
        services.AddSingleton<IPipeClientVerifier, PipeClientVerifier>();
        services.AddSingleton<ServiceCommandHandler>();
        services.AddHostedService<PipeServer>();
        // The collection passed in is returned, so calls can be chained.
        return services;
    }
}
