/*
 * Registers the Windows hardware layer in a dependency-injection container: a system TimeProvider
 * only if none is registered yet, then each hardware, device, gaming and driver-package service as
 * a singleton mapped to its interface. The method returns the same collection so calls can be
 * chained; calling it twice adds the singleton mappings twice, and resolution then uses the last
 * one.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Hardware;

/// <summary>Verdrahtung der Windows-Hardware-Schicht.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registriert Systeminfo, Geräteliste und Hardwareerkennung (Singleton).</summary>
    public static IServiceCollection AddTreiberPilotHardware(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ISystemInformationService, SystemInformationService>();
        services.AddSingleton<IDeviceDataSource, SetupApiDeviceSource>();
        services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
        services.AddSingleton<IHardwareInventoryService, HardwareInventoryService>();
        // Gaming-Infos – injiziert, nicht hart verdrahtet.
        services.AddSingleton<IGamingInfoService, GamingInfoService>();
        // Treiberpaket-Quelle und Zuordnung Gerät → Treiberpaket.
        services.AddSingleton<IDriverPackageSource, PnpUtilDriverPackageSource>();
        services.AddSingleton<IDeviceDriverMatchSource, PnpUtilDeviceDriverMatchSource>();
        return services;
    }
}
