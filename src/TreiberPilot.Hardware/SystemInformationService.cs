/*
 * Collects a snapshot of machine facts. Values available on any platform come from Environment and
 * the GC first. On Windows, the registry then adds edition, display version, build, processor and
 * board names through a `with` copy of that snapshot. Security, I/O and access failures are
 * logged, and the registry-free snapshot is returned instead. Nothing is awaited, so the returned
 * task has already completed.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Hardware;

/// <summary>Liest Windows-Version, Prozessor, Arbeitsspeicher und Systemmodell aus der Registry.</summary>
public sealed class SystemInformationService : ISystemInformationService
{
    /// <summary>
    /// All three paths are read under HKEY_LOCAL_MACHINE; for the processor, only the entry of
    /// processor 0 is read.
    /// </summary>
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

    private readonly ILogger<SystemInformationService> _logger;

    public SystemInformationService(ILogger<SystemInformationService> logger) => _logger = logger;

    /// <summary>Best effort: a value that cannot be read stays empty, and nothing throws.</summary>
    public Task<SystemInformation> GetSystemInformationAsync(CancellationToken cancellationToken)
    {
        // These four values form the fallback result when the registry is skipped or fails.
        var info = new SystemInformation
        {
            ComputerName = Environment.MachineName,
            LogicalProcessorCount = Environment.ProcessorCount,
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            TotalPhysicalMemoryBytes = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
        };

        // The registry exists only on Windows; this check also lets the platform analyzer accept
        // the call to the [SupportedOSPlatform] method below.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(info);
        }

        try
        {
            // ReadRegistry returns a new record and leaves info as it was, so the catch can still
            // return the base values.
            return Task.FromResult(ReadRegistry(info));
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception kinds are caught; because the method is not async, any
            // other exception is thrown to the caller directly rather than stored in the task.
            _logger.LogWarning(exception, "Systemangaben konnten nicht vollständig gelesen werden.");
            return Task.FromResult(info);
        }
    }

    [SupportedOSPlatform("windows")]
    private static SystemInformation ReadRegistry(SystemInformation info)
    {
        // OpenSubKey gives null for a missing key, and every read below uses ?., so a missing key
        // only leaves its fields null.
        using var version = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
        using var processor = Registry.LocalMachine.OpenSubKey(ProcessorKey);
        using var bios = Registry.LocalMachine.OpenSubKey(BiosKey);

        var build = version?.GetValue("CurrentBuild") as string;
        var edition = version?.GetValue("ProductName") as string;
        // Windows 11 still names itself "Windows 10" in ProductName; the build number tells them apart.
        if (edition is not null && int.TryParse(build, out var number) && number >= 22000)
        {
            edition = edition.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        }

        // A value stored with a non-string type reads as null through `as string`. Example:
        // CurrentBuild "22631" with UBR 3007 gives "10.0.22631.3007"; without UBR it gives
        // "10.0.22631.0".
        return info with
        {
            WindowsEdition = edition,
            WindowsDisplayVersion = version?.GetValue("DisplayVersion") as string,
            WindowsBuild = build is null ? null : $"10.0.{build}.{version?.GetValue("UBR") ?? 0}",
            ProcessorName = (processor?.GetValue("ProcessorNameString") as string)?.Trim(),
            SystemManufacturer = bios?.GetValue("SystemManufacturer") as string,
            SystemModel = bios?.GetValue("SystemProductName") as string,
        };
    }
}
