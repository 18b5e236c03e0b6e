/*
 * Directory and file locations under one root, covering data, database, backups, downloads, cache,
 * logs, reports, temp and configuration.
 */
namespace TreiberPilot.Core.Interfaces;

public interface IAppPaths
{
    string Root { get; }

    string DataDirectory { get; }

    string DatabaseFile { get; }

    string BackupsDirectory { get; }

    string DatabaseBackupsDirectory { get; }

    string DownloadsDirectory { get; }

    string CacheDirectory { get; }

    string LogsDirectory { get; }

    string ReportsDirectory { get; }

    string TempDirectory { get; }

    string ConfigDirectory { get; }

    /// <summary>
    /// The path properties are plain strings; this is the member that makes the directories exist.
    /// </summary>
    void EnsureDirectoriesExist();
}
