using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Core;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Services;
using TreiberPilot.Database;

namespace TreiberPilot.Tests;

/// <summary>
/// Composes the parts the way AppHost.ConfigureServices does, on a temporary data root.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "treiberpilot-tests", Guid.NewGuid().ToString("N"));
        Paths = new AppPaths(Root);
        Paths.EnsureDirectoriesExist();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IAppPaths>(Paths);
        services.AddTreiberPilotCore().AddTreiberPilotDatabase();
        Services = services.BuildServiceProvider();
    }

    public string Root { get; }

    public AppPaths Paths { get; }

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
