// Puts the stand-in programs for Windows tools (pnputil.exe, sfc.exe, dism.exe, schtasks.exe) on PATH: small scripts in the machine
// folder's bin/ that run this assembly with the tool's name and the machine folder.
namespace TreiberPilot.Stubs;

public static class StandInPrograms
{
    public static readonly IReadOnlyList<string> Names = ["pnputil", "sfc", "dism", "schtasks"];

    public static void Install(MachineFolder machine)
    {
        var bin = Path.Combine(machine.Path, "bin");
        Directory.CreateDirectory(bin);
        var assembly = typeof(StandInPrograms).Assembly.Location;
        foreach (var name in Names)
        {
            var script = Path.Combine(bin, name + ".exe");
            File.WriteAllText(script,
                $"#!/bin/sh\nexport {MachineFolder.EnvironmentVariable}='{machine.Path}'\nexec dotnet '{assembly}' {name} \"$@\"\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(bin))
        {
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }
    }
}
