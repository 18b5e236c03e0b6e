/*
 * Builds the application's dependency-injection host and registers every service the desktop UI
 * resolves. Build creates a host builder with defaults disabled, so no configuration sources or
 * logging providers are added automatically; it then adds Serilog as the logging provider and
 * calls ConfigureServices. ConfigureServices registers the caller's path object, chains each
 * module's registration extension, then adds the pipe client, UI services, view models and the
 * main window. All registrations must be in place before builder.Build() runs, so
 * ConfigureServices is called first.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using TreiberPilot.Backup;
using TreiberPilot.Core;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Database;
using TreiberPilot.Diagnostics;
using TreiberPilot.DriverEngine;
using TreiberPilot.Hardware;
using TreiberPilot.Ipc;
using TreiberPilot.Licensing;
using TreiberPilot.Security;
using TreiberPilot.Sources;
using TreiberPilot.UI.Services;
using TreiberPilot.UI.Views;
using TreiberPilot.Updater;
using TreiberPilot.Worker;

namespace TreiberPilot.UI;

public static class AppHost
{
    /// <summary>
    /// The caller must supply the paths object; it becomes the single shared IAppPaths instance for
    /// the whole container.
    /// </summary>
    public static Microsoft.Extensions.Hosting.IHost Build(IAppPaths paths)
    {
        // Using the base directory as content root ties relative content lookups to the
        // executable's folder rather than the current working directory.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new Microsoft.Extensions.Hosting.HostApplicationBuilderSettings
        {
            ApplicationName = "TreiberPilot",
            ContentRootPath = AppContext.BaseDirectory,
            DisableDefaults = true
        });

        // With defaults disabled this is the only logging provider registered, so all ILogger
        // output goes through Serilog.
        builder.Services.AddSerilog();
        ConfigureServices(builder.Services, paths);
        return builder.Build();
    }

    /// <summary>
    /// Public so another service collection can receive the same registrations without building a
    /// full host.
    /// </summary>
    public static void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services, IAppPaths paths)
    {
        // The instance is registered under its static type, IAppPaths, so every consumer receives
        // this same object.
        services.AddSingleton(paths);
        services.AddSingleton<IAppInfo, AppInfo>();

        services.AddTreiberPilotCore()
            .AddTreiberPilotDatabase()
            .AddTreiberPilotHardware()
            .AddTreiberPilotDriverEngine()
            .AddTreiberPilotSources()
            .AddTreiberPilotSecurity()
            .AddTreiberPilotBackup()
            .AddTreiberPilotOffline()
            .AddTreiberPilotDiagnostics()
            .AddTreiberPilotUpdater()
            .AddTreiberPilotWorker()
            .AddTreiberPilotLicensing();

        // UI installs go through the service broker over the pipe client.
        services.AddSingleton<IServiceControl, WindowsServiceControl>();
        services.AddSingleton<PipeDriverInstallationClient>();
        // The factory forwards to the concrete singleton above, so both interfaces share one
        // client instead of each creating a separate one.
        services.AddSingleton<IDriverInstallationService>(sp => sp.GetRequiredService<PipeDriverInstallationClient>());
        // System-tool calls use the same pipe client instance.
        services.AddSingleton<ISystemToolsService>(sp => sp.GetRequiredService<PipeDriverInstallationClient>());

        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IReportExporter, ReportExporter>();

        // Each view model is registered as a singleton, so any state it holds lasts as long as the
        // host.
        services.AddSingleton<TreiberPilot.UI.ViewModels.MainViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DashboardViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.SettingsViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.AboutViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.LicenseViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DriverScanViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DriverListViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.HardwareViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DeviceDetailsViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DeviceManagerViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.BackupViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.RestoreViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.OfflineModeViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.DiagnosticsViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.BlueScreenViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.GamingViewModel>();
        services.AddSingleton<TreiberPilot.UI.ViewModels.HistoryViewModel>();

        // Transient, so every resolve of MainWindow constructs a new window.
        services.AddTransient<MainWindow>();
    }
}
