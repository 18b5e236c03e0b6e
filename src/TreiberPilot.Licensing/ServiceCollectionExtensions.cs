using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Licensing;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the licence service with its server client and store. Without this registration
    /// every Pro check treats the app as licensed. The server address is the setting
    /// <see cref="LicenseServerOptions.Address" />.
    /// </summary>
    public static IServiceCollection AddTreiberPilotLicensing(this IServiceCollection services)
    {
        // TryAdd keeps a TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddOptions<LicenseServerOptions>();
        services.AddSingleton<ILicenseApi, LicenseApiClient>();
        services.AddSingleton<ILicenseStore, LicenseFileStore>();
        services.AddSingleton<ILicenseService, LicenseService>();
        return services;
    }
}
