// Stands in for sfc.exe and dism.exe: they check the machine folder's system-files.json (damaged
// system files, state of the component store), repair what it allows, and print what the real
// tools print (sfc in UTF-16, as it writes to a pipe; dism in English, as it is started with /English).
using System.Text;

namespace TreiberPilot.Stubs;

public static class SystemToolStandIn
{
    public const string File = "system-files.json";

    /// <summary>The machine's system files: damaged ones, and whether the component store is damaged and repairable.</summary>
    public sealed record SystemFiles(IReadOnlyList<string> CorruptFiles, bool ComponentStoreCorrupt = false, bool Repairable = true);

    public static int Sfc(MachineFolder machine, IReadOnlyList<string> args, Stream output)
    {
        var state = machine.Read<SystemFiles>(File) ?? new SystemFiles([]);
        // Any call without /scannow, including one with no arguments, runs a verify-only scan
        // here, whereas sfc without an option prints its usage text.
        var repair = args.Contains("/scannow", StringComparer.OrdinalIgnoreCase);
        var text = new StringBuilder("\r\nBeginning system scan.  This process will take some time.\r\n\r\nBeginning verification phase of system scan.\r\n");
        foreach (var percent in new[] { 25, 50, 75, 100 })
        {
            text.Append($"\rVerification {percent}% complete.");
        }

        text.Append("\r\n\r\n");
        if (state.CorruptFiles.Count == 0)
        {
            text.Append("Windows Resource Protection did not find any integrity violations.\r\n");
        }
        else if (!repair)
        {
            text.Append("Windows Resource Protection found integrity violations. For online repairs, details are included in the CBS log file.\r\n");
        }
        else if (state.Repairable && !state.ComponentStoreCorrupt)
        {
            machine.Write(File, state with { CorruptFiles = [] });
            text.Append("Windows Resource Protection found corrupt files and successfully repaired them.\r\n");
        }
        else
        {
            text.Append("Windows Resource Protection found corrupt files but was unable to fix some of them.\r\n");
        }

        output.Write(Encoding.Unicode.GetBytes(text.ToString()));
        return 0;
    }

    public static int Dism(MachineFolder machine, IReadOnlyList<string> args, TextWriter output)
    {
        var state = machine.Read<SystemFiles>(File) ?? new SystemFiles([]);
        bool Has(string option) => args.Contains(option, StringComparer.OrdinalIgnoreCase);
        // The tool and image versions are fixed text, whereas dism reports those of the running
        // system.
        output.WriteLine("\r\nDeployment Image Servicing and Management tool\r\nVersion: 10.0.22621.1\r\n\r\nImage Version: 10.0.22621.2861\r\n");
        // Only /Online /Cleanup-Image calls are handled; every other dism command gets error 87
        // here.
        if (!Has("/Online") || !Has("/Cleanup-Image"))
        {
            output.WriteLine("Error: 87\r\n\r\nThe option is unknown.");
            return 87;
        }

        if (!Has("/CheckHealth"))
        {
            foreach (var percent in new[] { 20.0, 62.3, 100.0 })
            {
                output.Write($"\r[=========                  {percent:0.0}%                          ] ");
            }

            output.WriteLine();
        }

        if (Has("/RestoreHealth") && state.ComponentStoreCorrupt)
        {
            if (!state.Repairable)
            {
                output.WriteLine("Error: 0x800f081f\r\n\r\nThe source files could not be found.");
                return unchecked((int)0x800f081f);
            }

            machine.Write(File, state with { ComponentStoreCorrupt = false });
            output.WriteLine("The restore operation completed successfully.\r\nThe operation completed successfully.");
            return 0;
        }

        output.WriteLine(state.ComponentStoreCorrupt
            ? state.Repairable ? "The component store is repairable." : "The component store cannot be repaired."
            : "No component store corruption detected.");
        output.WriteLine("The operation completed successfully.");
        return 0;
    }
}
