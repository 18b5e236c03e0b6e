/*
 * Registers the database layer as singletons: the connection factory, the migration runner,
 * maintenance, the initializer and one repository per interface.
 */
using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Database.Migrations;
using TreiberPilot.Database.Repositories;

namespace TreiberPilot.Database;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotDatabase(this IServiceCollection services)
    {
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        // Built by a factory delegate because the runner also takes the migration list from
        // MigrationCatalog.All, which the container cannot supply by itself.
        services.AddSingleton(sp => new MigrationRunner(
            MigrationCatalog.All, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MigrationRunner>>()));
        // Registered as the concrete type because DatabaseInitializer asks for DatabaseMaintenance
        // directly; the interface registration below forwards to that same instance, so both
        // resolve to one object.
        services.AddSingleton<DatabaseMaintenance>();
        services.AddSingleton<IDatabaseMaintenance>(sp => sp.GetRequiredService<DatabaseMaintenance>());
        services.AddSingleton<IDatabaseInitializer, DatabaseInitializer>();

        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<IDeviceRepository, DeviceRepository>();
        services.AddSingleton<IDriverRepository, DriverRepository>();
        services.AddSingleton<IScanHistoryRepository, ScanHistoryRepository>();
        services.AddSingleton<IDriverCatalogRepository, DriverCatalogRepository>();
        services.AddSingleton<IDownloadRepository, DownloadRepository>();
        services.AddSingleton<IDriverBackupRepository, DriverBackupRepository>();
        services.AddSingleton<IInstallationHistoryRepository, InstallationHistoryRepository>();
        services.AddSingleton<IDeviceHistoryRepository, DeviceHistoryRepository>();
        services.AddSingleton<IReportRepository, ReportRepository>();
        services.AddSingleton<IWatchlistRepository, WatchlistRepository>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
