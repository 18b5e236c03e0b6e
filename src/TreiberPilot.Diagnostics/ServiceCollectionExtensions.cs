/*
 * Registers the diagnostics services as singletons, so the event log reader, analyzer, report
 * generator and diagnostic service are each created once per container. The diagnostic service is
 * built by a factory from these registrations and from hardware, history, system information and
 * logging services that must be registered elsewhere.
 */
namespace TreiberPilot.Diagnostics;

using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTreiberPilotDiagnostics(this IServiceCollection services)
    {
        // TryAdd keeps a TimeProvider registered earlier, such as a test clock, instead of
        // replacing it.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IWindowsEventLogReader, WindowsEventLogReader>();
        services.AddSingleton<IDeviceErrorAnalyzer, DeviceErrorAnalyzer>();
        services.AddSingleton<IDiagnosticReportGenerator, DiagnosticReportGenerator>();
        // GetService returns null when no system tools service is registered, while each
        // GetRequiredService throws on first resolution if its service is missing.
        services.AddSingleton<IDiagnosticService>(provider => new DiagnosticService(
            provider.GetRequiredService<IWindowsEventLogReader>(),
            provider.GetRequiredService<IDeviceErrorAnalyzer>(),
            provider.GetRequiredService<IHardwareInventoryService>(),
            provider.GetRequiredService<IInstallationHistoryRepository>(),
            provider.GetRequiredService<ISystemInformationService>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<DiagnosticService>>(),
            provider.GetService<ISystemToolsService>()));

        return services;
    }
}
