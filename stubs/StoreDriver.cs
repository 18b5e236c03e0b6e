// Stand-in data: one driver package in the machine folder's driver store (driver-store.json), the
// way the Windows driver store knows it. The package's files lie where Windows keeps them, in the
// machine folder's Windows folder (SystemRoot of the stand-ins): the package folder under
// System32\DriverStore\FileRepository\<OriginalName>_amd64_<hash>\ and a copy of its INF as
// INF\<PublishedName>. Every stand-in that writes, exports or deletes store files goes through here.
using System.Security.Cryptography;
using System.Text;

namespace TreiberPilot.Stubs;

public sealed record StoreDriver
{
    /// <summary>The machine folder's folder that plays the Windows folder (%SystemRoot%).</summary>
    public const string WindowsFolder = "Windows";

    public string PublishedName { get; init; } = "";
    public string OriginalName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string ClassName { get; init; } = "";
    public Guid? ClassGuid { get; init; }
    public string Version { get; init; } = "";
    public DateTimeOffset? Date { get; init; }
    public string? SignerName { get; init; }
    public bool IsExtension { get; init; }

    /// <summary>The hardware and compatible ids the package's INF names.</summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    public static string WindowsPath(MachineFolder machine) => Path.Combine(machine.Path, WindowsFolder);

    /// <summary>Where Windows keeps the published copy of the package's INF.</summary>
    public string InfPath(MachineFolder machine) => Path.Combine(WindowsPath(machine), "INF", PublishedName);

    /// <summary>The package's folder in the driver store; its hash part stands for the one Windows computes.</summary>
    public string FilesPath(MachineFolder machine) => Path.Combine(WindowsPath(machine), "System32", "DriverStore", "FileRepository",
        $"{OriginalName}_amd64_{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(PublishedName)))[..16]}");

    /// <summary>Copies the files of <paramref name="folder"/> (if given) into the package's folder and publishes its INF from there.</summary>
    public void Publish(MachineFolder machine, string? folder = null)
    {
        var files = FilesPath(machine);
        if (folder is not null)
        {
            CopyFiles(folder, files);
        }

        var inf = Path.Combine(files, OriginalName);
        if (File.Exists(inf))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InfPath(machine))!);
            File.Copy(inf, InfPath(machine), overwrite: true);
        }
    }

    /// <summary>Removes the package's folder and its published INF.</summary>
    public void DeleteFiles(MachineFolder machine)
    {
        var files = FilesPath(machine);
        if (Directory.Exists(files))
        {
            Directory.Delete(files, recursive: true);
        }

        File.Delete(InfPath(machine));
    }

    /// <summary>Copies the files of a folder, with its subfolders, into another, replacing what is there.</summary>
    internal static void CopyFiles(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }
    }
}
