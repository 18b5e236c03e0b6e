using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Backup;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotBackup(this IServiceCollection services)
    {
        // Every consumer shares one instance; calling this twice adds a second registration, and
        // the later one wins.
        services.AddSingleton<IDriverBackupService, DriverBackupService>();
        // Returned so registrations can be chained.
        return services;
    }

    public static IServiceCollection AddTreiberPilotOffline(this IServiceCollection services)
    {
        services.AddSingleton<IOfflineTransferService, OfflineTransferService>();
        return services;
    }
}
