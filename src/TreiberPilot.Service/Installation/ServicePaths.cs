using System.Security.AccessControl;
using System.Security.Principal;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Die Ordner des Dienstes unter %ProgramData%\TreiberPilot\Dienst und der Minidump-Ordner von
/// Windows. Staging, Sicherungen und Protokolle gehören nur SYSTEM und den Administratoren.
/// </summary>
public sealed class ServicePaths
{
    public ServicePaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TreiberPilot", "Dienst"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"))
    {
    }

    public ServicePaths(string root, string minidumps)
    {
        Root = Path.GetFullPath(root);
        Staging = Path.Combine(Root, "Staging");
        Backups = Path.Combine(Root, "Sicherungen");
        InstallLogs = Path.Combine(Root, "Protokolle");
        Minidumps = minidumps;
    }

    public string Root { get; }

    public string Staging { get; }

    public string Backups { get; }

    public string InstallLogs { get; }

    public string Minidumps { get; }

    public void EnsureDirectories()
    {
        foreach (var directory in new[] { Root, Staging, Backups, InstallLogs })
        {
            if (OperatingSystem.IsWindows())
            {
                // Inheritance is cut, so no user rights from %ProgramData% reach these folders.
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var owner in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(owner, null), FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                }

                new DirectoryInfo(directory).Create(security);
            }
            else
            {
                Directory.CreateDirectory(directory);
            }
        }
    }

    /// <summary>Whether the path lies inside the directory, after resolving ".." and ignoring case.</summary>
    public static bool IsInside(string path, string directory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
