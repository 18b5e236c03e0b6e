using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Sources;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the online driver sources (Windows Update, NVIDIA), the download service, the
    /// manufacturer resolver and the driver catalog. The NVIDIA address is the setting
    /// <see cref="NvidiaLookupOptions.Address"/>.
    /// </summary>
    public static IServiceCollection AddTreiberPilotSources(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddOptions<NvidiaLookupOptions>();
        services.AddSingleton<IWindowsUpdateDriverSearcher, WuaDriverSearcher>();
        services.AddSingleton<IDriverSource, WindowsUpdateDriverSource>();
        services.AddSingleton<IDriverSource, NvidiaDriverSource>();
        services.AddSingleton<IDriverDownloadService, DriverDownloadService>();
        services.AddSingleton<IManufacturerSourceResolver, ManufacturerSourceResolver>();
        services.AddSingleton<IDriverCatalogService, DriverCatalogService>();
        return services;
    }
}
