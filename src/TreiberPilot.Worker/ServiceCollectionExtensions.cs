using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Worker;

/// <summary>Verdrahtung der geplanten Wartung.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registriert die geplante Windows-Aufgabe für den Wartungslauf (Singleton).</summary>
    public static IServiceCollection AddTreiberPilotWorker(this IServiceCollection services)
    {
        services.AddSingleton<IMaintenanceScheduler, SchtasksMaintenanceScheduler>();
        return services;
    }
}
