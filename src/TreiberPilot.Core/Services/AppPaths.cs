/*
 * Computes every app folder from a single root, once, in the constructor, so all folders move
 * together when the root changes. The database and its backups live under Data, while driver
 * backups, downloads, logs and the rest sit directly under the root.
 */
using TreiberPilot.Core.Interfaces;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Die Ordner der App unter %LOCALAPPDATA%\TreiberPilot. Die Unterordner entstehen erst mit
/// <see cref="EnsureDirectoriesExist"/>.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    /// <summary>
    /// Delegates to the root constructor, so the default location gets exactly the same layout.
    /// </summary>
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TreiberPilot"))
    {
    }

    /// <summary>All folders lie below the given root, which a test or the service host chooses.</summary>
    public AppPaths(string root)
    {
        // GetFullPath makes a relative root absolute against the current directory, so every
        // derived path is absolute.
        Root = Path.GetFullPath(root);
        DataDirectory = Path.Combine(Root, "Data");
        DatabaseFile = Path.Combine(DataDirectory, "treiberpilot.db");
        BackupsDirectory = Path.Combine(Root, "Backups");
        DatabaseBackupsDirectory = Path.Combine(DataDirectory, "Sicherungen");
        DownloadsDirectory = Path.Combine(Root, "Downloads");
        CacheDirectory = Path.Combine(Root, "Cache");
        LogsDirectory = Path.Combine(Root, "Logs");
        ReportsDirectory = Path.Combine(Root, "Berichte");
        TempDirectory = Path.Combine(Root, "Temp");
        ConfigDirectory = Path.Combine(Root, "Config");
    }

    public string Root { get; }

    public string DataDirectory { get; }

    public string DatabaseFile { get; }

    public string BackupsDirectory { get; }

    public string DatabaseBackupsDirectory { get; }

    public string DownloadsDirectory { get; }

    public string CacheDirectory { get; }

    public string LogsDirectory { get; }

    public string ReportsDirectory { get; }

    public string TempDirectory { get; }

    public string ConfigDirectory { get; }

    public void EnsureDirectoriesExist()
    {
        // Directory.CreateDirectory also creates missing parents and does nothing for an existing
        // folder. The order of this list therefore does not matter, the call can be repeated, and
        // Root itself is created as the parent of the others.
        foreach (var directory in new[]
                 {
                     DataDirectory, BackupsDirectory, DatabaseBackupsDirectory, DownloadsDirectory, CacheDirectory,
                     LogsDirectory, ReportsDirectory, TempDirectory, ConfigDirectory,
                 })
        {
            Directory.CreateDirectory(directory);
        }
    }
}
