/*
 * Registers signature verification, package validation and installed-driver checking as
 * singletons; SecurePackageValidator receives the registered IDriverSignatureVerifier, and its
 * optional extractor parameter gets the default.
 */
using TreiberPilot.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace TreiberPilot.Security;

/// <summary>DI-Verdrahtung zur Signaturprüfung und Paketabsicherung.</summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotSecurity(this IServiceCollection services)
    {
        services.AddSingleton<IDriverSignatureVerifier, WinTrustSignatureVerifier>();
        services.AddSingleton<IDriverSecurityService, SecurePackageValidator>();
        services.AddSingleton<IInstalledDriverSignatureChecker, InstalledDriverSignatureChecker>();
        return services;
    }
}
