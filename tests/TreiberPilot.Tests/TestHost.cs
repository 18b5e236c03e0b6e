using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Backup;
using TreiberPilot.Core;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Services;
using TreiberPilot.Database;
using TreiberPilot.Diagnostics;
using TreiberPilot.DriverEngine;
using TreiberPilot.Hardware;
using TreiberPilot.Security;
using TreiberPilot.Sources;
using TreiberPilot.Stubs;
using TreiberPilot.Worker;

namespace TreiberPilot.Tests;

/// <summary>
/// Composes the parts the way AppHost.ConfigureServices does, on a temporary data root.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <param name="configure">Adds or replaces registrations after the parts, before the provider is built.</param>
    /// <param name="withWindowsStandIns">Adds the parts above the database as AppHost does, with the Windows
    /// facilities replaced by the stand-ins over <see cref="Machine"/> after <paramref name="configure"/>.</param>
    public TestHost(Action<IServiceCollection>? configure = null, bool withWindowsStandIns = false)
    {
        Root = Path.Combine(Path.GetTempPath(), "treiberpilot-tests", Guid.NewGuid().ToString("N"));
        Paths = new AppPaths(Root);
        Paths.EnsureDirectoriesExist();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IAppPaths>(Paths);
        services.AddTreiberPilotCore().AddTreiberPilotDatabase();
        Machine = new MachineFolder(Path.Combine(Root, "machine"));
        if (withWindowsStandIns)
        {
            services.AddTreiberPilotHardware().AddTreiberPilotDriverEngine().AddTreiberPilotSources()
                .AddTreiberPilotSecurity().AddTreiberPilotDiagnostics().AddTreiberPilotBackup().AddTreiberPilotOffline().AddTreiberPilotWorker();
        }

        configure?.Invoke(services);
        if (withWindowsStandIns)
        {
            services.AddWindowsStandIns(Machine);
        }

        Services = services.BuildServiceProvider();
    }

    public string Root { get; }

    public AppPaths Paths { get; }

    public MachineFolder Machine { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task<IServiceProvider> InitializedAsync()
    {
        await Get<IDatabaseInitializer>().InitializeAsync(CancellationToken.None);
        return Services;
    }

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
