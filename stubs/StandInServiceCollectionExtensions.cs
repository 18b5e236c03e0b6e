// Swaps the Windows facilities in a service collection for the stand-ins of stubs/, all reading
// one machine folder. Everything else stays as the program registers it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Hardware;
using TreiberPilot.Ipc;
using TreiberPilot.Licensing;
using TreiberPilot.Service.Installation;
using TreiberPilot.Service.Ipc;
using TreiberPilot.Sources;

namespace TreiberPilot.Stubs;

public static class StandInServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsStandIns(this IServiceCollection services, MachineFolder machine)
    {
        StandInPrograms.Install(machine);
        // The machine folder plays the Windows folder too: the driver store's files lie there (see StoreDriver).
        Environment.SetEnvironmentVariable("SystemRoot", StoreDriver.WindowsPath(machine));
        services.AddSingleton(machine);
        services.Replace(ServiceDescriptor.Singleton<IDeviceDataSource, FolderDeviceDataSource>());
        services.Replace(ServiceDescriptor.Singleton<ISystemInformationService, FolderSystemInformationService>());
        services.Replace(ServiceDescriptor.Singleton<IGamingInfoService, FolderGamingInfoService>());
        services.Replace(ServiceDescriptor.Singleton<IDriverSignatureVerifier, FolderSignatureVerifier>());
        services.Replace(ServiceDescriptor.Singleton<IWindowsUpdateDriverSearcher, FolderWindowsUpdateSearcher>());
        if (services.Any(d => d.ServiceType == typeof(ILicenseService)))
        {
            // The registry's MachineGuid, which DeviceIdentity.Current reads, comes from the machine folder.
            services.Replace(ServiceDescriptor.Singleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<ILicenseApi>(),
                sp.GetRequiredService<ILicenseStore>(), sp.GetRequiredService<IAppInfo>(), sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<LicenseService>>(),
                () => DeviceIdentity.ComputeDeviceId(machine.Read<string>(MachineFolder.MachineGuidFile)
                    ?? throw new InvalidOperationException("Die Maschinenkennung von Windows fehlt.")),
                TrustedLicenseKeys.Production)));
        }

        services.AddSingleton<LicenseServerStandIn>();
        services.AddOptions<LicenseServerOptions>().Configure<LicenseServerStandIn>((o, server) => o.Address = server.Address);
        services.AddSingleton<NvidiaServerStandIn>();
        services.AddOptions<NvidiaLookupOptions>().Configure<NvidiaServerStandIn>((o, server) => o.Address = server.LookupAddress);
        services.Replace(ServiceDescriptor.Singleton<IDriverDownloadService>(sp => new DriverDownloadService(
            new NvidiaDownloadHandler(sp.GetRequiredService<NvidiaServerStandIn>()), sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<IDriverSecurityService>(), sp.GetRequiredService<ILogger<DriverDownloadService>>(),
            sp.GetService<IDownloadRepository>())));
        services.Replace(ServiceDescriptor.Singleton<IWindowsEventLogReader, FolderEventLogReader>());
        services.Replace(ServiceDescriptor.Singleton<IServiceControl, StandInServiceControl>());
        services.Replace(ServiceDescriptor.Singleton<IPipeClientVerifier, StandInPipeClientVerifier>());
        services.Replace(ServiceDescriptor.Singleton<IRestorePointService, StandInRestorePointService>());
        services.Replace(ServiceDescriptor.Singleton<IWindowsUpdateDriverInstaller, FolderWindowsUpdateInstaller>());
        return services;
    }
}
