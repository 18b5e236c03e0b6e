/*
 * Adds an IServiceCollection extension that registers nothing and returns the same collection, so
 * calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TreiberPilot.Updater;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotUpdater(
        this IServiceCollection services)
    {
        return services;
    }
}
