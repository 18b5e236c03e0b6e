// Stand-in for pnputil.exe: acts on the machine folder's driver store (driver-store.json) and
// devices (devices.json) and prints what pnputil prints. It runs as "pnputil.exe" on PATH (see
// StandInPrograms). Commands: /enum-drivers, /enum-devices [/drivers], and
// /export-driver <oemN.inf> <folder>, which copies the package's files from its driver-store folder
// (see StoreDriver) into the folder; /add-driver <inf> [/install], which publishes the INF's folder
// as the next oemN.inf and, with /install, puts it on every present device whose IDs it names (the
// stand-in does not rank drivers); /delete-driver <oemN.inf> [/uninstall],
// which refuses a package in use unless told to take it off its devices; and /scan-devices, which
// gives a device without driver the newest package in the store that names it.
using System.Globalization;
using TreiberPilot.Hardware;
using TreiberPilot.Security;

namespace TreiberPilot.Stubs;

public static class PnpUtilStandIn
{
    public static int Run(MachineFolder machine, IReadOnlyList<string> args, TextWriter output)
    {
        var store = machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile) ?? [];
        var devices = machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile) ?? [];
        output.WriteLine("Microsoft PnP Utility");
        output.WriteLine();
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "/enum-drivers":
                foreach (var driver in store)
                {
                    WriteDriver(output, driver, "", null, null);
                    output.WriteLine();
                }

                return 0;

            case "/enum-devices":
                foreach (var device in devices.Where(d => d.InstanceId is not null))
                {
                    WriteDevice(output, device, store, args.Contains("/drivers", StringComparer.OrdinalIgnoreCase));
                }

                return 0;

            case "/export-driver" when args.Count == 3:
                return ExportDriver(machine, store, args[1], args[2], output);

            case "/add-driver" when args.Count >= 2:
                return AddDriver(machine, store, devices, args[1], args.Contains("/install", StringComparer.OrdinalIgnoreCase), output);

            case "/delete-driver" when args.Count >= 2:
                return DeleteDriver(machine, store, devices, args[1], args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase), output);

            case "/scan-devices":
                // Windows chooses by driver rank, signature and date, but the choice here goes by
                // version alone; a version that does not parse counts as 0.0.
                var scanned = devices.Select(d => d.InfName is null && d.IsPresent
                    ? store.Where(p => Names(p, d)).MaxBy(p => Version.TryParse(p.Version, out var v) ? v : new Version()) is { } best ? Install(d, best) : d
                    : d).ToList();
                machine.Write(MachineFolder.DevicesFile, scanned);
                output.WriteLine("Scanning for device hardware changes.");
                output.WriteLine("Scan complete.");
                return 0;

            default:
                output.WriteLine("Invalid command line.");
                return 87;
        }
    }

    private static int ExportDriver(MachineFolder machine, IReadOnlyList<StoreDriver> store, string publishedName, string target, TextWriter output)
    {
        var driver = store.FirstOrDefault(d => string.Equals(d.PublishedName, publishedName, StringComparison.OrdinalIgnoreCase));
        output.WriteLine($"Exporting driver package:   {publishedName}{(driver is null ? "" : $" ({driver.OriginalName})")}");
        var files = driver?.FilesPath(machine);
        if (files is null || !Directory.Exists(files))
        {
            output.WriteLine("Failed to export driver package: The system cannot find the file specified.");
            return 2;
        }

        StoreDriver.CopyFiles(files, target);
        output.WriteLine("Driver package exported successfully.");
        return 0;
    }

    private static int AddDriver(MachineFolder machine, List<StoreDriver> store, List<RawDeviceRecord> devices, string infPath, bool install, TextWriter output)
    {
        output.WriteLine($"Adding driver package:  {Path.GetFileName(infPath)}");
        InfInfo inf;
        try
        {
            inf = InfReader.Read(infPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            // Every read failure, a malformed INF included, gets the file-not-found text and code
            // 2, whereas pnputil reports a bad INF with its own message.
            output.WriteLine("Failed to add driver package: The system cannot find the file specified.");
            return 2;
        }

        var original = Path.GetFileName(infPath).ToLowerInvariant();
        var driver = store.FirstOrDefault(d => d.OriginalName.Equals(original, StringComparison.OrdinalIgnoreCase) && d.Version == inf.Version);
        if (driver is null)
        {
            var sibling = store.FirstOrDefault(d => d.OriginalName.Equals(original, StringComparison.OrdinalIgnoreCase));
            driver = Publish(machine, store, new StoreDriver
            {
                OriginalName = original, Provider = sibling?.Provider ?? "", ClassName = inf.ClassName ?? "",
                Version = inf.Version ?? "", Date = inf.DriverDate, SignerName = sibling?.SignerName, HardwareIds = inf.HardwareIds.ToList(),
            }, Path.GetDirectoryName(Path.GetFullPath(infPath)));
        }

        output.WriteLine("Driver package added successfully.");
        output.WriteLine($"Published Name:         {driver.PublishedName}");
        if (install)
        {
            Install(machine, devices, driver);
            output.WriteLine("Driver package installed on matching devices.");
        }

        return 0;
    }

    /// <summary>Adds the package to the store as the next oemN.inf, with the files of <paramref name="folder"/> (if given).</summary>
    internal static StoreDriver Publish(MachineFolder machine, List<StoreDriver> store, StoreDriver package, string? folder)
    {
        var number = store.Select(d => int.TryParse(d.PublishedName[3..^4], out var n) ? n : 0).DefaultIfEmpty(-1).Max() + 1;
        var driver = package with { PublishedName = $"oem{number}.inf" };
        driver.Publish(machine, folder);
        store.Add(driver);
        machine.Write(MachineFolder.DriverStoreFile, store);
        return driver;
    }

    /// <summary>Puts the package on every present device whose IDs it names.</summary>
    internal static void Install(MachineFolder machine, IEnumerable<RawDeviceRecord> devices, StoreDriver driver) =>
        machine.Write(MachineFolder.DevicesFile, devices.Select(d => d.IsPresent && Names(driver, d) ? Install(d, driver) : d).ToList());

    private static int DeleteDriver(MachineFolder machine, List<StoreDriver> store, List<RawDeviceRecord> devices, string publishedName, bool uninstall, TextWriter output)
    {
        bool Uses(RawDeviceRecord d) => string.Equals(d.InfName, publishedName, StringComparison.OrdinalIgnoreCase);
        var removed = store.FirstOrDefault(d => d.PublishedName.Equals(publishedName, StringComparison.OrdinalIgnoreCase));
        if (removed is null || (!uninstall && devices.Any(Uses)))
        {
            output.WriteLine("Failed to delete driver package: " + (removed is null
                ? "The system cannot find the file specified."
                : "One or more devices are presently installed using the specified INF."));
            return removed is null ? 2 : 1;
        }

        store.Remove(removed);
        machine.Write(MachineFolder.DriverStoreFile, store);
        machine.Write(MachineFolder.DevicesFile, devices.Select(d => Uses(d)
            ? d with { InfName = null, DriverVersion = null, DriverProvider = null, DriverDate = null, ProblemCode = 28 }
            : d).ToList());
        removed.DeleteFiles(machine);
        output.WriteLine("Driver package deleted successfully.");
        return 0;
    }

    private static bool Names(StoreDriver driver, RawDeviceRecord device) =>
        (device.HardwareIds ?? []).Concat(device.CompatibleIds ?? []).Any(id => driver.HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase));

    private static RawDeviceRecord Install(RawDeviceRecord device, StoreDriver driver) => device with
    {
        InfName = driver.PublishedName, DriverVersion = driver.Version, DriverProvider = driver.Provider, DriverDate = driver.Date,
        ProblemCode = 0, StatusFlags = device.StatusFlags ?? 0,
    };

    private static void WriteDevice(TextWriter output, RawDeviceRecord device, IReadOnlyList<StoreDriver> store, bool drivers)
    {
        Line(output, "", "Instance ID", device.InstanceId);
        Line(output, "", "Device Description", device.FriendlyName ?? device.Description);
        Line(output, "", "Class Name", device.ClassName);
        Line(output, "", "Class GUID", device.ClassGuid?.ToString("B"));
        Line(output, "", "Manufacturer Name", device.Manufacturer);
        Line(output, "", "Status", !device.IsPresent ? "Disconnected" : device.ProblemCode == 22 ? "Disabled" : device.ProblemCode > 0 ? "Problem" : "Started");
        Line(output, "", "Driver Name", device.InfName);
        if (drivers)
        {
            var ids = (device.HardwareIds ?? []).Concat(device.CompatibleIds ?? []).ToList();
            var matches = store
                .Select(d => (Driver: d, Index: ids.FindIndex(id => d.HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase))))
                .Where(m => m.Index >= 0)
                .ToList();
            if (matches.Count > 0)
            {
                output.WriteLine("Matching Drivers:");
                foreach (var (driver, index) in matches)
                {
                    // Windows ranks hardware-id matches before compatible-id matches, and signed before unsigned.
                    var hardwareCount = device.HardwareIds?.Count ?? 0;
                    var rank = 0x00FF0000 + (index < hardwareCount ? index : 0x2000 + index - hardwareCount) + (driver.SignerName is null ? 0x8000 : 0);
                    var installed = string.Equals(driver.PublishedName, device.InfName, StringComparison.OrdinalIgnoreCase);
                    WriteDriver(output, driver, "    ", ids[index], (rank, installed ? "Best Ranked / Installed" : "Outranked"));
                }
            }
        }

        output.WriteLine();
    }

    private static void WriteDriver(TextWriter output, StoreDriver driver, string indent, string? matchingId, (int Rank, string Status)? match)
    {
        Line(output, indent, match is null ? "Published Name" : "Driver Name", driver.PublishedName);
        Line(output, indent, "Original Name", driver.OriginalName);
        Line(output, indent, "Provider Name", driver.Provider);
        Line(output, indent, "Class Name", driver.ClassName);
        Line(output, indent, "Class GUID", driver.ClassGuid?.ToString("B"));
        if (driver.IsExtension)
        {
            // Every extension package shows an empty GUID as its Extension ID, whereas pnputil
            // shows the ID that the INF declares.
            Line(output, indent, "Extension ID", "{" + Guid.Empty + "}");
        }

        // A package without a date shows 01/01/2000, whereas pnputil shows the date from the
        // package's DriverVer.
        Line(output, indent, "Driver Version", $"{driver.Date?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "01/01/2000"} {driver.Version}");
        Line(output, indent, "Signer Name", driver.SignerName ?? "");
        if (match is { } m)
        {
            Line(output, indent, "Matching Device ID", matchingId);
            Line(output, indent, "Driver Rank", m.Rank.ToString("X8", CultureInfo.InvariantCulture));
            Line(output, indent, "Driver Status", m.Status);
        }
    }

    private static void Line(TextWriter output, string indent, string name, string? value)
    {
        if (value is not null)
        {
            output.WriteLine($"{indent}{name + ":",-24}{value}");
        }
    }
}
