/*
 * Carries driver packages from one PC to another through files on disk. CreateReport turns
 * detected devices into a HardwareReport and SaveReportAsync writes it as JSON; LoadReportAsync
 * reads such a file back and checks it with ValidateReport, and ToDevices turns a loaded report
 * into device objects again. CreateTransferAsync copies packages into a new timestamped folder and
 * writes a manifest last, recording each file's size and SHA-256 hash. FindTransfersAsync locates
 * manifests that pass ReadManifest, ImportTransferAsync copies their files into the downloads
 * directory after checking size and hash, and VerifyImportedAsync then passes each imported file
 * to the security service. All JSON uses one shared options instance, and every timestamp and
 * folder name comes from the injected clock.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using TreiberPilot.Core.Validation;

namespace TreiberPilot.Backup;

public sealed partial class OfflineTransferService : IOfflineTransferService
{
    /// <summary>
    /// Size cap shared by LoadReportAsync and ReadManifest: 8 MiB, i.e. 8,388,608 bytes, checked
    /// against the file length before any text is read.
    /// </summary>
    internal const long MaxReportBytes = 8 * 1024 * 1024;
    /// <summary>
    /// ValidateReport rejects a report with no devices or with more than 5,000.
    /// </summary>
    internal const int MaxDevices = 5_000;
    /// <summary>
    /// File extensions a manifest item may have; IsValidItem compares them case-insensitively, so
    /// "SETUP.ZIP" passes as well.
    /// </summary>
    private static readonly string[] PackageExtensions = [".exe", ".zip", ".7z"];
    /// <summary>
    /// Enums are written and read as their names. MaxDepth 16 makes deeper JSON throw a
    /// JsonException, which both load paths catch and report as an invalid file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 16
    };

    /// <summary>
    /// Supplies the downloads directory used by ImportTransferAsync and the temp directory used by
    /// VerifyImportedAsync.
    /// </summary>
    private readonly IAppPaths _paths;
    /// <summary>
    /// Used only by VerifyImportedAsync.
    /// </summary>
    private readonly IDriverSecurityService _security;
    private readonly ILogger<OfflineTransferService> _logger;
    /// <summary>
    /// Source of report and manifest timestamps and of transfer and import folder names; the
    /// four-argument constructor lets a fixed time be injected.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Uses the local wall clock, so folder names and timestamps follow the local time zone.
    /// </summary>
    public OfflineTransferService(IAppPaths paths, IDriverSecurityService security, ILogger<OfflineTransferService> logger)
        : this(paths, security, logger, () => DateTimeOffset.Now)
    {
    }

    public OfflineTransferService(IAppPaths paths, IDriverSecurityService security, ILogger<OfflineTransferService> logger, Func<DateTimeOffset> now)
    {
        _paths = paths;
        _security = security;
        _logger = logger;
        _now = now;
    }

    /// <summary>
    /// Only present devices with a non-empty instance ID are kept; the ID lists are passed on as
    /// they are. WindowsVersion joins edition and display version with a space and skips blank
    /// parts, so "Pro" plus "" gives "Pro". Architecture depends only on the 64-bit flag, and
    /// ValidateReport accepts only "x64".
    /// </summary>
    public HardwareReport CreateReport(IReadOnlyList<HardwareDevice> devices, SystemInformation system)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(system);
        return new HardwareReport
        {
            CreatedAt = _now(),
            SystemManufacturer = system.SystemManufacturer,
            SystemModel = system.SystemModel,
            WindowsVersion = string.Join(' ', new[] { system.WindowsEdition, system.WindowsDisplayVersion }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            WindowsBuild = system.WindowsBuild,
            Architecture = system.Is64BitOperatingSystem ? "x64" : "x86",
            Devices = devices
                .Where(d => d.IsPresent && d.DeviceInstanceId.Length > 0)
                .Select(d => new ReportDevice
                {
                    DeviceInstanceId = d.DeviceInstanceId,
                    DeviceName = d.DeviceName,
                    Manufacturer = d.Manufacturer,
                    DeviceClass = d.DeviceClass,
                    HardwareIds = d.HardwareIds,
                    CompatibleIds = d.CompatibleIds,
                    Status = d.Status,
                    ErrorCode = d.ErrorCode,
                    DriverVersion = d.DriverVersion,
                    DriverProvider = d.DriverProvider,
                    DriverDate = d.DriverDate
                })
                .ToList()
        };
    }

    /// <summary>
    /// An invalid directory makes this throw instead of returning a failure. The file name is the
    /// sanitized PC label, the creation time to the minute and the report suffix. WriteAllTextAsync
    /// replaces an existing file, so two saves of the same label within one minute leave only the
    /// second.
    /// </summary>
    public async Task<string> SaveReportAsync(HardwareReport report, string directory, CancellationToken cancellationToken)
    {
        if (!PathValidator.IsValidDataDirectory(directory, out var reason))
        {
            throw new InvalidOperationException($"Der Ordner ist nicht zulässig: {reason}");
        }

        Directory.CreateDirectory(directory);
        // The invariant culture keeps the date digits independent of the user's regional settings.
        var name = string.Create(CultureInfo.InvariantCulture, $"{SafeName(report.PcLabel)}-{report.CreatedAt:yyyyMMdd-HHmm}{HardwareReport.FileSuffix}");
        var path = Path.Combine(directory, name);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, JsonOptions), cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Hardwarebericht mit {Count} Geräten gespeichert: {Path}", report.Devices.Count, path);
        return path;
    }

    /// <summary>
    /// Missing, empty, oversized, unreadable and malformed files all come back as a result with a
    /// message and no report; only cancellation escapes as an exception. Missing and empty files
    /// share the "not found" message.
    /// </summary>
    public async Task<HardwareReportLoadResult> LoadReportAsync(string path, CancellationToken cancellationToken)
    {
        HardwareReport? report;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0)
            {
                return new HardwareReportLoadResult(null, "Die Datei wurde nicht gefunden.");
            }

            // Checked before reading, so an oversized file is never loaded into memory.
            if (info.Length > MaxReportBytes)
            {
                return new HardwareReportLoadResult(null, "Die Datei ist zu groß für einen Hardwarebericht.");
            }

            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            // The JSON literal null deserializes to null; ValidateReport treats that as an invalid
            // report.
            report = JsonSerializer.Deserialize<HardwareReport>(json, JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.LogWarning(exception, "Hardwarebericht {Path} konnte nicht gelesen werden.", path);
            return new HardwareReportLoadResult(null, "Die Datei ist kein gültiger TreiberPilot-Hardwarebericht.");
        }

        // Validation runs outside the try block, so its specific messages reach the caller instead
        // of the generic parse-failure text.
        var validation = ValidateReport(report);
        return validation is null
            ? new HardwareReportLoadResult(report, null)
            : new HardwareReportLoadResult(null, validation);
    }

    /// <summary>
    /// Returns null for a valid report, otherwise the message of the first rule that fails, checked
    /// in this order: tool marker, format version 1, x64, device count 1 to MaxDevices, PC text
    /// fields, then each device.
    /// </summary>
    internal static string? ValidateReport(HardwareReport? report)
    {
        if (report is null || report.Tool != "TreiberPilot")
        {
            return "Die Datei ist kein gültiger TreiberPilot-Hardwarebericht.";
        }

        if (report.FormatVersion != 1)
        {
            return $"Berichtsformat {report.FormatVersion} wird von dieser Version nicht unterstützt.";
        }

        // TreiberPilot verarbeitet nur x64.
        if (report.Architecture != "x64")
        {
            return "Der Bericht stammt von einem 32-Bit-Windows. TreiberPilot unterstützt nur Windows 11 x64.";
        }

        // A null list covers JSON that sets the device list to null explicitly.
        if (report.Devices is null || report.Devices.Count == 0 || report.Devices.Count > MaxDevices)
        {
            return "Der Bericht enthält keine oder zu viele Geräte.";
        }

        // These PC fields may be null or empty, but they may not exceed their limits or contain
        // control characters.
        if (!IsText(report.SystemManufacturer, 200, optional: true)
            || !IsText(report.SystemModel, 200, optional: true)
            || !IsText(report.WindowsVersion, 200, optional: true)
            || !IsText(report.WindowsBuild, 50, optional: true))
        {
            return "Der Bericht enthält unzulässige Angaben zum PC.";
        }

        // One bad device rejects the whole report. A null instance ID is tested as "", which fails
        // the 1-to-200 length of IdPattern; the device name must be non-empty; each ID list must
        // be non-null, hold at most 64 entries, and every entry must match IdPattern.
        foreach (var device in report.Devices)
        {
            if (device is null
                || !IdPattern().IsMatch(device.DeviceInstanceId ?? "")
                || !IsText(device.DeviceName, 300, optional: false)
                || !IsText(device.Manufacturer, 200, optional: true)
                || !IsText(device.DeviceClass, 100, optional: true)
                || !IsText(device.DriverVersion, 50, optional: true)
                || !IsText(device.DriverProvider, 200, optional: true)
                || device.HardwareIds is null
                || device.CompatibleIds is null
                || device.HardwareIds.Count > 64
                || device.CompatibleIds.Count > 64
                || device.HardwareIds.Concat(device.CompatibleIds).Any(id => id is null || !IdPattern().IsMatch(id)))
            {
                return "Der Bericht enthält unzulässige Geräteangaben.";
            }
        }

        return null;
    }

    /// <summary>
    /// Expects a report that passed ValidateReport, which guarantees non-null device and ID lists.
    /// Id repeats the instance ID, and HardwareId is the first hardware ID, or null when the list
    /// is empty.
    /// </summary>
    public IReadOnlyList<HardwareDevice> ToDevices(HardwareReport report) =>
        report.Devices.Select(d => new HardwareDevice
        {
            Id = d.DeviceInstanceId,
            DeviceInstanceId = d.DeviceInstanceId,
            DeviceName = d.DeviceName,
            Manufacturer = d.Manufacturer,
            DeviceClass = d.DeviceClass,
            HardwareId = d.HardwareIds.FirstOrDefault(),
            HardwareIds = d.HardwareIds,
            CompatibleIds = d.CompatibleIds,
            Status = d.Status,
            ErrorCode = d.ErrorCode,
            DriverVersion = d.DriverVersion,
            DriverProvider = d.DriverProvider,
            DriverDate = d.DriverDate
        }).ToList();

    /// <summary>
    /// An empty package list or an invalid target yields a Failed result instead of an exception; a
    /// null list throws.
    /// </summary>
    public async Task<BackupRunResult> CreateTransferAsync(
        HardwareReport report,
        IReadOnlyList<OfflinePackage> packages,
        string targetDirectory,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packages);
        if (packages.Count == 0)
        {
            return new BackupRunResult(OperationOutcome.Failed, null, [], "Es gibt noch keine geprüften Pakete zum Übertragen.");
        }

        if (!PathValidator.IsValidDataDirectory(targetDirectory, out var reason))
        {
            return new BackupRunResult(OperationOutcome.Failed, null, [], $"Der Zielordner ist nicht zulässig: {reason}");
        }

        // The name carries the time to the second. If it exists, "-2", "-3" and so on are
        // appended: with "…-HHmmss" and "…-HHmmss-2" present, "…-HHmmss-3" is used. The clock is
        // read again on each try, so the time part can move on between attempts.
        var folder = Path.Combine(targetDirectory, string.Create(CultureInfo.InvariantCulture, $"TreiberPilot-Uebertragung-{_now():yyyyMMdd-HHmmss}"));
        var suffix = 2;
        while (Directory.Exists(folder))
        {
            folder = Path.Combine(targetDirectory, string.Create(CultureInfo.InvariantCulture, $"TreiberPilot-Uebertragung-{_now():yyyyMMdd-HHmmss}-{suffix}"));
            suffix++;
        }

        var items = new List<OfflineTransferItem>();
        var results = new List<BackupItemResult>();

        try
        {
            Directory.CreateDirectory(folder);
            var index = 0;
            foreach (var package in packages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                // Reported before each copy with the count already finished: three packages report
                // 0/3, 1/3, 2/3, then "Fertig" with 3/3.
                progress?.Report(new BackupProgress($"Kopiere {package.Device.DeviceName} …", index - 1, packages.Count));

                // Each package gets its own subfolder named by a two-digit index and the sanitized
                // device name, such as "01-Name", so equal file names from different packages
                // cannot collide. Only the file name of the source path is kept.
                var relative = Path.Combine(string.Create(CultureInfo.InvariantCulture, $"{index:00}-{SafeName(package.Device.DeviceName)}"), Path.GetFileName(package.PackagePath));
                var target = Path.Combine(folder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CopyAsync creates the target with CreateNew and throws an IOException if it
                // already exists; the catch below then deletes the partial folder.
                await CopyAsync(package.PackagePath, target, cancellationToken).ConfigureAwait(false);

                // The hash is taken from the copy, so the manifest describes what was actually
                // written.
                var hash = await HashAsync(target, cancellationToken).ConfigureAwait(false);
                var candidate = package.Candidate;
                items.Add(new OfflineTransferItem
                {
                    File = relative,
                    Size = new FileInfo(target).Length,
                    Sha256 = hash,
                    DeviceInstanceId = package.Device.DeviceInstanceId,
                    DeviceName = package.Device.DeviceName,
                    Source = candidate.Source,
                    Manufacturer = candidate.Manufacturer,
                    Version = candidate.Version,
                    VendorVersion = candidate.VendorVersion,
                    Title = candidate.Title,
                    HardwareId = candidate.HardwareId,
                    DownloadUri = candidate.DownloadUri
                });
                // On a later failure, results still lists earlier items as Succeeded even though
                // the folder is deleted.
                results.Add(new BackupItemResult(package.Device.DeviceName, null, candidate.Version, BackupItemState.Succeeded, "Kopiert.", Path.GetDirectoryName(target)!, new FileInfo(target).Length));
            }

            // The manifest is written only after every copy succeeds. FindTransfersAsync
            // recognizes a transfer only by its manifest, so an interrupted transfer is not
            // offered for import.
            var manifest = new OfflineTransferManifest
            {
                CreatedAt = _now(),
                ReportId = report.ReportId,
                PcLabel = report.PcLabel,
                Packages = items
            };
            await File.WriteAllTextAsync(
                Path.Combine(folder, OfflineTransferManifest.FileName),
                JsonSerializer.Serialize(manifest, JsonOptions),
                cancellationToken).ConfigureAwait(false);

            progress?.Report(new BackupProgress("Fertig", packages.Count, packages.Count));
            return new BackupRunResult(OperationOutcome.Succeeded, folder, results,
                $"{items.Count} {(items.Count == 1 ? "Paket" : "Pakete")} für „{report.PcLabel}“ übertragen. Auf dem Ziel-PC: Offline-Modus → „Übertragung einspielen“.");
        }
        catch (OperationCanceledException)
        {
            // Removes the partial folder before the cancellation propagates.
            TryDelete(folder);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // For IO and access errors: the failure is logged, the partial folder removed, and a
            // Failed result with no folder returned.
            _logger.LogWarning(exception, "Übertragung nach {Folder} fehlgeschlagen.", folder);
            TryDelete(folder);
            return new BackupRunResult(OperationOutcome.Failed, null, results, $"Die Übertragung ist fehlgeschlagen: {exception.Message}");
        }
    }

    /// <summary>
    /// Runs on the thread pool and returns an empty list when the directory does not exist.
    /// Manifests are searched up to three levels of subdirectories, inaccessible folders and
    /// reparse points are skipped, and manifests rejected by ReadManifest are left out silently.
    /// Results are sorted newest first by manifest time.
    /// </summary>
    public Task<IReadOnlyList<OfflineTransferEntry>> FindTransfersAsync(string directory, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            if (!Directory.Exists(directory))
            {
                return (IReadOnlyList<OfflineTransferEntry>)[];
            }

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 3,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };

            var found = new List<OfflineTransferEntry>();
            foreach (var file in Directory.EnumerateFiles(directory, OfflineTransferManifest.FileName, options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var manifest = ReadManifest(file);
                if (manifest is not null)
                {
                    found.Add(new OfflineTransferEntry(Path.GetDirectoryName(file)!, manifest));
                }
            }

            return (IReadOnlyList<OfflineTransferEntry>)found.OrderByDescending(f => f.Manifest.CreatedAt).ToList();
        }, cancellationToken);

    public async Task<IReadOnlyList<OfflineImportedPackage>> ImportTransferAsync(
        OfflineTransferEntry transfer,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        var imported = new List<OfflineImportedPackage>();
        // Batch name to the second; each package goes into its own "Offline-{batch}-{index}"
        // folder under the downloads directory.
        var batch = string.Create(CultureInfo.InvariantCulture, $"{_now():yyyyMMdd-HHmmss}");
        // As with the transfer folder, a suffix keeps a second import in the same second out of
        // the first one's folders.
        for (var suffix = 2; Directory.Exists(_paths.DownloadsDirectory)
                             && Directory.EnumerateDirectories(_paths.DownloadsDirectory, $"Offline-{batch}-*").Any(); suffix++)
        {
            batch = string.Create(CultureInfo.InvariantCulture, $"{_now():yyyyMMdd-HHmmss}-{suffix}");
        }
        // Failures of single packages are recorded as results with no path instead of ending the
        // import.
        var index = 0;

        foreach (var item in transfer.Manifest.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            progress?.Report(new BackupProgress($"Übernehme {item.DeviceName} …", index - 1, transfer.Manifest.Packages.Count));

            // item.File passed IsSafeRelative in ReadManifest, so it has no root, drive or ".."
            // segment and the combined path stays inside the transfer folder. Linked files
            // (reparse points) are refused.
            var source = new FileInfo(Path.Combine(transfer.Folder, item.File));
            // A size differing from the manifest rules the file out before anything is copied.
            if (!source.Exists
                || (source.Attributes & FileAttributes.ReparsePoint) != 0
                || source.Length != item.Size)
            {
                imported.Add(new OfflineImportedPackage(item, null, "Nicht übernommen: Die Datei fehlt oder hat eine andere Größe als im Manifest."));
                continue;
            }

            // Keeps the source file name inside the item's own folder.
            var target = Path.Combine(_paths.DownloadsDirectory, string.Create(CultureInfo.InvariantCulture, $"Offline-{batch}-{index:00}"), source.Name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await CopyAsync(source.FullName, target, cancellationToken).ConfigureAwait(false);
                var hash = await HashAsync(target, cancellationToken).ConfigureAwait(false);
                // Convert.ToHexString returns uppercase hex, while the manifest may hold either
                // case, hence the case-insensitive comparison. On a mismatch the whole item folder
                // is deleted.
                if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(Path.GetDirectoryName(target));
                    imported.Add(new OfflineImportedPackage(item, null, "Nicht übernommen: Die Prüfsumme stimmt nicht – die Datei wurde unterwegs verändert."));
                    continue;
                }

                // A matching hash only shows the file arrived unchanged; VerifyImportedAsync does
                // the checks against this PC's device.
                imported.Add(new OfflineImportedPackage(item, target, "Übernommen; Prüfsumme stimmt. Die vollständige Prüfung folgt für das Gerät dieses PCs."));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Paket {File} konnte nicht übernommen werden.", item.File);
                TryDelete(Path.GetDirectoryName(target));
                imported.Add(new OfflineImportedPackage(item, null, $"Nicht übernommen: {exception.Message}"));
            }
        }

        progress?.Report(new BackupProgress("Fertig", transfer.Manifest.Packages.Count, transfer.Manifest.Packages.Count));
        return imported;
    }

    /// <summary>
    /// Packages that were not imported, or have no download URI, get a single warning check without
    /// calling the security service. Otherwise every call gets a fresh work folder named by a GUID,
    /// deleted in the finally block whether verification succeeds, fails or throws.
    /// </summary>
    public async Task<PackageVerification> VerifyImportedAsync(OfflineImportedPackage package, HardwareDevice device, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(device);

        if (package.PackagePath is null || package.Item.DownloadUri is null)
        {
            return new PackageVerification(
                [new PackageCheck("Paket", PackageCheckState.Warning, "Das Paket wurde nicht übernommen.")]);
        }

        var work = Path.Combine(_paths.TempDirectory, "Offline", Guid.NewGuid().ToString("N"));
        try
        {
            return await _security
                .VerifyAsync(package.PackagePath, package.Item.DownloadUri, package.Item.ToCandidate(), device, work, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            TryDelete(work);
        }
    }

    /// <summary>
    /// Returns null for any missing, oversized, unreadable or invalid manifest instead of throwing.
    /// Reads synchronously; FindTransfersAsync calls it inside Task.Run.
    /// </summary>
    internal static OfflineTransferManifest? ReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaxReportBytes)
            {
                return null;
            }

            var manifest = JsonSerializer.Deserialize<OfflineTransferManifest>(File.ReadAllText(path), JsonOptions);
            // Accepted only with format version 1, a non-null list of 1 to 200 packages, and every
            // item passing IsValidItem.
            return manifest is { FormatVersion: 1, Packages.Count: > 0 and <= 200 } &&
                   manifest.Packages.All(IsValidItem)
                ? manifest
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a safe relative path with an allowed extension, a positive size, a 64-digit hex
    /// hash, device and hardware IDs matching IdPattern, a non-empty device name and manufacturer,
    /// a numeric version, and a source and URI accepted by both DownloadOriginPolicy checks. Unlike
    /// report devices, the hardware ID is mandatory here.
    /// </summary>
    private static bool IsValidItem(OfflineTransferItem item) =>
        item is not null
        && IsSafeRelative(item.File)
        && PackageExtensions.Contains(Path.GetExtension(item.File), StringComparer.OrdinalIgnoreCase)
        && item.Size > 0
        && Sha256Pattern().IsMatch(item.Sha256 ?? "")
        && IdPattern().IsMatch(item.DeviceInstanceId ?? "")
        && IdPattern().IsMatch(item.HardwareId ?? "")
        && IsText(item.DeviceName, 300, optional: false)
        && IsText(item.Title, 300, optional: true)
        && IsText(item.Manufacturer, 100, optional: false)
        && VersionPattern().IsMatch(item.Version ?? "")
        && DownloadOriginPolicy.IsDownloadSource(item.Source ?? "")
        && DownloadOriginPolicy.IsAllowed(item.Source, item.DownloadUri);

    /// <summary>Nur Pfade innerhalb des Übertragungs- oder Sicherungsordners – kein Laufwerk, kein "..".</summary>
    internal static bool IsSafeRelative(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.Length <= 200
        && !Path.IsPathRooted(path)
        && !path.Contains(':')
        && path.Split('\\', '/').All(s => s.Length > 0 && s != "." && s != "..");

    /// <summary>
    /// Null passes only when optional, and so does an empty string. The limit is inclusive, and any
    /// control character, such as a tab or a newline, fails.
    /// </summary>
    private static bool IsText(string? value, int max, bool optional)
    {
        if (value is null)
        {
            return optional;
        }
        return value.Length <= max && (optional || value.Length > 0) && !value.Any(char.IsControl);
    }

    /// <summary>
    /// CreateNew never overwrites an existing target, and FileShare.None keeps other writers out
    /// while the copy runs; both streams use 64 KB buffers and asynchronous IO.
    /// </summary>
    internal static async Task CopyAsync(string source, string target, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the 32-byte digest as 64 uppercase hex characters, the form Sha256Pattern accepts.
    /// </summary>
    internal static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var bytes = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A null or missing folder is ignored. IO and access errors are logged instead of thrown, so
    /// cleanup inside a catch block does not replace the exception being handled.
    /// </summary>
    private void TryDelete(string? directory)
    {
        try
        {
            if (directory is not null && Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Ordner {Folder} konnte nicht gelöscht werden.", directory);
        }
    }

    /// <summary>
    /// Uses the same name sanitizing as DriverBackupService for report files and package
    /// subfolders.
    /// </summary>
    private static string SafeName(string name) => DriverBackupService.SafeName(name);

    /// <summary>
    /// 1 to 200 chars of printable ASCII, as Windows allows them in device instance, hardware and
    /// compatible IDs (e.g. *PNP0303, _??_USBSTOR, HID_DEVICE_UP:0001_U:0006, Intel(R)). Spaces,
    /// commas, quotes, control and non-ASCII characters fail.
    /// </summary>
    [GeneratedRegex(@"^[\x21\x23-\x26\x28-\x2B\x2D-\x7E]{1,200}$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Exactly 64 hex digits in either case, the length of a SHA-256 digest in hex.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Fa-f]{64}$")]
    internal static partial Regex Sha256Pattern();

    /// <summary>
    /// Two to four dot-separated parts of one to five digits: "31.0.101.4502" passes, while "1" and
    /// "1.0.0.0.1" fail.
    /// </summary>
    [GeneratedRegex(@"^\d{1,5}(\.\d{1,5}){1,3}$")]
    private static partial Regex VersionPattern();
}
