/*
 * Registers the inventory, matching and scan services as singletons, plus a system clock, in a
 * dependency injection container, and returns the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.DriverEngine;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotDriverEngine(this IServiceCollection services)
    {
        // TryAdd keeps any TimeProvider registered before this call, so a host or test can supply
        // its own clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IDriverInventoryService, DriverInventoryService>();
        services.AddSingleton<IDriverMatchingService, DriverMatchingService>();
        services.AddSingleton<IDriverScanService, DriverScanService>();
        return services;
    }
}
