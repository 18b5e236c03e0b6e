/*
 * Registers the backup and offline-transfer services as singletons in the dependency injection
 * container, each method returning the same collection so calls chain.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Backup;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotBackup(this IServiceCollection services)
    {
        // TryAdd keeps a TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        // Unlike TryAdd, AddSingleton appends on every call, so calling this method twice leaves
        // two registrations and resolving the interface yields the last.
        services.AddSingleton<IDriverBackupService, DriverBackupService>();
        return services;
    }

    public static IServiceCollection AddTreiberPilotOffline(this IServiceCollection services)
    {
        services.AddSingleton<IOfflineTransferService, OfflineTransferService>();
        return services;
    }
}
