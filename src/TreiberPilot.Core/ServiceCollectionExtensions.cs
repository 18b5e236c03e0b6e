using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Core;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Core services as singletons. Their repositories come from the database part,
    /// the scan from the driver engine and the scheduler from the worker part.
    /// </summary>
    public static IServiceCollection AddTreiberPilotCore(this IServiceCollection services)
    {
        // TryAdd keeps a TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IHistoryService, HistoryService>();
        services.AddSingleton<IWatchlistService, WatchlistService>();
        services.AddSingleton<IMaintenanceScheduleService, MaintenanceScheduleService>();
        services.AddSingleton<IMaintenanceRunner, MaintenanceRunner>();
        return services;
    }
}
