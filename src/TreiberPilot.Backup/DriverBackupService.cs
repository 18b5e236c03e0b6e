/*
 * Exports third-party driver packages with pnputil into a new folder per device, hashes every
 * exported file, writes a manifest and then verifies the folder against it, and records each
 * attempt in the backup history. One manifest check, CheckAsync (reached for backups through
 * VerifyAsync), decides whether a backup, an imported copy or an unpacked delivery is intact.
 * ReadManifest decides which folders FindBackupsAsync and ImportAsync see at all. BackupAsync and
 * ImportAsync handle their items one at a time, turn each into a BackupItemResult and fold the
 * list into one BackupRunResult through Summarize. A failed or cancelled item has its folder
 * removed through TryDelete, so only verified folders remain.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Validation;
using TreiberPilot.Hardware;

namespace TreiberPilot.Backup;

/// <summary>
/// Backs up third-party driver packages from the Windows driver store. Each package gets its own
/// folder "yyyyMMdd-HHmmss-&lt;device&gt;" holding the files <c>pnputil /export-driver</c> writes and,
/// written last, the manifest treiberpilot-sicherung.json with size and SHA-256 of every file
/// (paths relative to the folder, separated by "/"). Only folders with a readable manifest count as
/// backups, so an interrupted run is never offered.
/// </summary>
public sealed partial class DriverBackupService : IDriverBackupService
{
    /// <summary>
    /// Upper bound on a manifest file; ReadManifest rejects a larger file before reading it into
    /// memory, so such a file never reaches the JSON parser.
    /// </summary>
    private const long MaxManifestBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Manifest name inside each package of an unpacked delivery; VerifyExportedPackageAsync checks
    /// against it instead of DriverBackupManifest.FileName.
    /// </summary>
    private const string ExportedManifestName = "manifest.json";
    /// <summary>
    /// Written into every history record as its backup type.
    /// </summary>
    private const string BackupType = "DriverStore";
    /// <summary>
    /// Upper limit for one pnputil export; when it passes, RunAsync reports timedOut and the
    /// package counts as failed.
    /// </summary>
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(5);

    /// <summary>camelCase as the manifest's field names say (formatVersion, …).</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, MaxDepth = 16 };

    /// <summary>
    /// Shared by HashFilesAsync and the extra-file search in CheckAsync, so both see the same set:
    /// every file at any depth, skipping entries that cannot be opened and never following reparse
    /// points out of the folder.
    /// </summary>
    private static readonly EnumerationOptions AllFiles = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Backup history store, written only through RecordAsync.
    /// </summary>
    private readonly IDriverBackupRepository _records;
    /// <summary>
    /// Time source for folder names (local time) and for manifest and record timestamps (UTC).
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<DriverBackupService> _logger;

    public DriverBackupService(IDriverBackupRepository records, TimeProvider time, ILogger<DriverBackupService> logger)
    {
        _records = records;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Only a driver installed from a published package (oemN.inf) can be exported; inbox drivers
    /// come with Windows itself.
    /// </summary>
    public string? GetUnavailableReason(DriverEntry entry) => entry.Driver switch
    {
        null => "Für dieses Gerät ist kein Treiber installiert – es gibt nichts zu sichern.",
        { IsInboxDriver: true } => "Windows-Bordtreiber: Windows bringt ihn selbst mit, er braucht keine Sicherung.",
        { InfName: var inf } when !OemInfPattern().IsMatch(inf ?? "") =>
            "Der Treiber liegt nicht als Drittanbieter-Paket (oem*.inf) im Treiberspeicher und lässt sich nicht sichern.",
        _ => null
    };

    /// <summary>
    /// Validates the target once, then handles the entries in order: an entry that
    /// GetUnavailableReason rejects becomes a Skipped item carrying that reason, and every other
    /// entry goes through BackupOneAsync. An invalid target returns Failed with no items and
    /// touches nothing on disk. Cancellation is checked before each entry and escapes as an
    /// exception, not as a result.
    /// </summary>
    public async Task<BackupRunResult> BackupAsync(
        IReadOnlyList<DriverEntry> entries,
        string targetDirectory,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (!PathValidator.IsValidDataDirectory(targetDirectory, out var reason))
        {
            return new BackupRunResult(OperationOutcome.Failed, null, [], $"Der Zielordner ist nicht zulässig: {reason}");
        }

        var items = new List<BackupItemResult>();
        for (var index = 0; index < entries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[index];
            // Reported before the work, so the index counts finished entries: with 3 entries the
            // reports read 0/3, 1/3 and 2/3, then 3/3 after the loop.
            progress?.Report(new BackupProgress($"Sichere {entry.Device.DeviceName} …", index, entries.Count));
            // A null reason is what guarantees BackupOneAsync a driver whose INF name is non-null
            // and matches oemN.inf.
            var unavailable = GetUnavailableReason(entry);
            items.Add(unavailable is null
                ? await BackupOneAsync(entry, targetDirectory, cancellationToken).ConfigureAwait(false)
                : new BackupItemResult(entry.Device.DeviceName, entry.Driver?.InfName, entry.Driver?.Version ?? "",
                    BackupItemState.Skipped, unavailable, null));
        }

        progress?.Report(new BackupProgress("Fertig", entries.Count, entries.Count));
        return Summarize(items, targetDirectory, "gesichert");
    }

    /// <summary>
    /// Exports one package, writes its manifest and checks the folder against it. A failed backup
    /// leaves no folder; a cancelled one neither, and the cancellation is passed on. Both outcomes
    /// are recorded in the backup history.
    /// </summary>
    private async Task<BackupItemResult> BackupOneAsync(DriverEntry entry, string targetDirectory, CancellationToken cancellationToken)
    {
        // The null-forgiving operators hold because BackupAsync calls this only when
        // GetUnavailableReason returned null, which rules out a null driver and a null or non-oem
        // INF name.
        var (device, driver) = (entry.Device, entry.Driver!);
        var inf = driver.InfName!;
        // The folder name is the local time plus SafeName of the device, made unique by NewFolder.
        // For example, the device "Audio Device" gives "stamp-Audio_Device", or
        // "stamp-Audio_Device-2" if that folder already exists.
        var folder = NewFolder(targetDirectory, string.Create(CultureInfo.InvariantCulture,
            $"{_time.GetLocalNow():yyyyMMdd-HHmmss}-{SafeName(device.DeviceName)}"));
        IReadOnlyList<BackupFileEntry> files = [];
        string? failure, manifestHash = null;
        try
        {
            // The folder must exist before pnputil is given it as the export destination.
            Directory.CreateDirectory(folder);
            var (exitCode, output, timedOut) = await PnpUtil.RunAsync(["/export-driver", inf, folder], ExportTimeout, cancellationToken).ConfigureAwait(false);
            if (timedOut || exitCode != 0)
            {
                // For a non-zero exit the message quotes the last non-blank line of pnputil's
                // output. For example, output "Exporting\nFailed: access denied\n" gives "Failed:
                // access denied". Empty output leaves the text after the colon empty.
                failure = timedOut
                    ? $"pnputil hat {inf} nicht rechtzeitig exportiert."
                    : $"pnputil konnte {inf} nicht exportieren (Exitcode {exitCode}): {output.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim()}";
            }
            else
            {
                // Hashing runs before the manifest exists, so the manifest never lists itself;
                // CheckAsync also leaves the manifest out of its extra-file warning.
                files = await HashFilesAsync(folder, cancellationToken).ConfigureAwait(false);
                // Architecture is "amd64" for X64 and otherwise the lower-cased enum name, so
                // Arm64 gives "arm64". CatalogFile is the first .cat path in the ordinal-sorted
                // file list, or empty if the package has none.
                var manifest = new DriverBackupManifest
                {
                    CreatedAt = _time.GetUtcNow(),
                    WindowsVersion = Environment.OSVersion.Version.ToString(),
                    Architecture = RuntimeInformation.OSArchitecture == Architecture.X64 ? "amd64" : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                    DeviceName = device.DeviceName,
                    DeviceInstanceId = device.DeviceInstanceId,
                    HardwareIds = device.HardwareIds,
                    CompatibleIds = device.CompatibleIds,
                    DeviceClass = device.DeviceClass ?? "",
                    Provider = driver.Provider ?? "",
                    Version = driver.Version ?? "",
                    DriverDate = driver.DriverDate,
                    PublishedInfName = inf,
                    OriginalInfName = driver.OriginalInfName ?? "",
                    CatalogFile = files.Select(f => f.Path).FirstOrDefault(p => p.EndsWith(".cat", StringComparison.OrdinalIgnoreCase)) ?? "",
                    Source = "device-selection",
                    Files = files
                };
                var manifestPath = Path.Combine(folder, DriverBackupManifest.FileName);
                // Written only after every exported file is hashed, so a folder interrupted
                // earlier has no manifest and ReadManifest never lists it as a backup.
                await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, Json), cancellationToken).ConfigureAwait(false);
                // Hash of the finished manifest, kept in the history record only when the backup
                // succeeds.
                manifestHash = await OfflineTransferService.HashAsync(manifestPath, cancellationToken).ConfigureAwait(false);

                // Reads the manifest back from disk and rehashes every file, so a write or export
                // problem shows up before the backup is reported as good.
                var check = await VerifyAsync(folder, cancellationToken).ConfigureAwait(false);
                failure = check.IsIntact ? null : $"Die Prüfung der Sicherung ist fehlgeschlagen: {check.FirstFailure?.Details}";
            }
        }
        catch (OperationCanceledException)
        {
            // Removes the partly exported folder before the cancellation propagates to the caller
            // of BackupAsync.
            TryDelete(folder);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            // Only I/O, access, Win32 and invalid-operation errors become a failed item;
            // BackupAsync then goes on with the next entry.
            _logger.LogWarning(exception, "Treiberpaket {Inf} konnte nicht gesichert werden.", inf);
            failure = $"Die Sicherung ist fehlgeschlagen: {exception.Message}";
        }

        if (failure is not null)
        {
            // Every failure path (pnputil, verification or a caught exception) ends here, so a
            // folder survives only a fully verified backup. Clearing files makes the record and
            // the result report zero files and bytes.
            TryDelete(folder);
            files = [];
        }

        var bytes = files.Sum(f => f.Size);
        var message = failure ?? $"{files.Count} Dateien gesichert und geprüft.";
        // The history keeps the folder of a failed backup too (the column is required): where it was meant to go.
        await RecordAsync(new DriverBackupRecord(device.DeviceInstanceId, device.DeviceName, folder, inf,
            driver.Provider, driver.Version, _time.GetUtcNow(), BackupType, failure is null ? manifestHash : null,
            failure is null ? "Verified" : "Failed", files.Count, bytes, message)).ConfigureAwait(false);
        // The folder is handed back only on success; a failed item carries its message and no
        // folder.
        return new BackupItemResult(device.DeviceName, inf, driver.Version ?? "",
            failure is null ? BackupItemState.Succeeded : BackupItemState.Failed, message, failure is null ? folder : null, bytes);
    }

    /// <summary>
    /// Searches the folder and up to three levels below it (so "Import\&lt;backup&gt;" under the backup
    /// folder is found), newest first. Folders without a valid manifest are left out.
    /// </summary>
    public Task<IReadOnlyList<DriverBackupEntry>> FindBackupsAsync(string directory, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // A missing directory is not an error; it simply holds no backups.
            if (!Directory.Exists(directory))
            {
                return (IReadOnlyList<DriverBackupEntry>)[];
            }

            // MaxRecursionDepth 3 limits the search to the folder and three levels below it.
            // Reparse points are skipped, so links cannot lead the search elsewhere.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 3,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            var found = new List<DriverBackupEntry>();
            // Only files named exactly like the backup manifest are considered, and each backup
            // folder is the directory that holds its manifest.
            foreach (var file in Directory.EnumerateFiles(directory, DriverBackupManifest.FileName, options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An unreadable or foreign manifest yields null, and its folder is silently left
                // out.
                if (ReadManifest(file) is { } manifest)
                {
                    found.Add(new DriverBackupEntry(Path.GetDirectoryName(file)!, manifest));
                }
            }

            // Sorted by the manifest's UTC CreatedAt, not by folder name or file time.
            return (IReadOnlyList<DriverBackupEntry>)found.OrderByDescending(b => b.Manifest.CreatedAt).ToList();
        }, cancellationToken);

    /// <summary>
    /// Wraps the check list from CheckAsync for a backup folder, reading its manifest under the
    /// backup manifest name.
    /// </summary>
    public async Task<BackupVerification> VerifyAsync(string backupFolder, CancellationToken cancellationToken) =>
        new(await CheckAsync(backupFolder, DriverBackupManifest.FileName, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// A delivery holds one package per folder "backup\&lt;name&gt;", each with a manifest.json in the
    /// format of treiberpilot-sicherung.json; every package is checked like a backup, its checks
    /// named "&lt;name&gt;: …".
    /// </summary>
    public async Task<BackupVerification> VerifyExportedPackageAsync(string folder, CancellationToken cancellationToken)
    {
        var set = Path.Combine(folder, "backup");
        // Only subfolders of backup that contain manifest.json count as packages; ordinal sorting
        // keeps the check order the same on every run.
        var packages = Directory.Exists(set)
            ? Directory.EnumerateDirectories(set).Where(d => File.Exists(Path.Combine(d, ExportedManifestName))).Order(StringComparer.Ordinal).ToList()
            : [];
        // When no package is found, the result is one failed check named Paketsatz instead of an
        // empty list.
        if (packages.Count == 0)
        {
            return new BackupVerification([new PackageCheck("Paketsatz", PackageCheckState.Failed,
                "Keine ausgepackte Lieferung: backup/*/manifest.json fehlt. Eine einfache Sicherung wird über ihr Manifest treiberpilot-sicherung.json geprüft.")]);
        }

        var checks = new List<PackageCheck>();
        foreach (var package in packages)
        {
            var name = Path.GetFileName(package);
            // Each check name gets the package folder name as a prefix; for example, "Manifest" in
            // backup\netpkg becomes "netpkg: Manifest".
            checks.AddRange((await CheckAsync(package, ExportedManifestName, cancellationToken).ConfigureAwait(false))
                .Select(c => c with { Name = $"{name}: {c.Name}" }));
        }

        return new BackupVerification(checks);
    }

    /// <summary>
    /// Copies every backup found under the source (except those already inside the import folder)
    /// into its own new folder below importDirectory: only the files its manifest lists, then the
    /// manifest. The copy is checked against the manifest; a copy that fails is removed again.
    /// </summary>
    public async Task<BackupRunResult> ImportAsync(string sourceDirectory, string importDirectory, CancellationToken cancellationToken)
    {
        // Made a full path so that IsInside compares it with the same normalized form it builds
        // for each found folder.
        var import = Path.GetFullPath(importDirectory);
        // Backups already below the import folder are dropped, so importing from a folder that
        // contains the import folder does not copy earlier imports again.
        var found = (await FindBackupsAsync(sourceDirectory, cancellationToken).ConfigureAwait(false))
            .Where(b => !IsInside(b.Folder, import))
            .ToList();
        // When there is nothing to import, the result is Failed with no items.
        if (found.Count == 0)
        {
            return new BackupRunResult(OperationOutcome.Failed, importDirectory, [], "Im gewählten Ordner liegen keine TreiberPilot-Sicherungen.");
        }

        var items = new List<BackupItemResult>();
        foreach (var backup in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Items are imported one after another; a failed item does not stop the loop, only
            // cancellation does.
            items.Add(await ImportOneAsync(backup, import, cancellationToken).ConfigureAwait(false));
        }

        return Summarize(items, importDirectory, "importiert");
    }

    private async Task<BackupItemResult> ImportOneAsync(DriverBackupEntry backup, string importDirectory, CancellationToken cancellationToken)
    {
        var manifest = backup.Manifest;
        // The target is named after the source backup folder, passed through SafeName and made
        // unique by NewFolder, so an import never merges into an existing folder.
        var target = NewFolder(importDirectory, SafeName(Path.GetFileName(backup.Folder)));
        string failure;
        try
        {
            // A file missing at the source is not copied; the check of the copy names it.
            foreach (var file in manifest.Files.Where(f => File.Exists(Resolve(backup.Folder, f.Path))))
            {
                // Resolve maps the manifest's relative path under the target, and the parent
                // folders are created before the copy.
                var copy = Resolve(target, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                await OfflineTransferService.CopyAsync(Resolve(backup.Folder, file.Path), copy, cancellationToken).ConfigureAwait(false);
            }

            // Needed when the manifest lists no file that could be copied, since nothing above
            // would have created the target. The manifest is copied last, so an interrupted import
            // leaves no folder that FindBackupsAsync would treat as a backup.
            Directory.CreateDirectory(target);
            await OfflineTransferService.CopyAsync(Path.Combine(backup.Folder, DriverBackupManifest.FileName),
                Path.Combine(target, DriverBackupManifest.FileName), cancellationToken).ConfigureAwait(false);
            // Checking against the copied manifest also catches files that were missing at the
            // source, because they fail the Dateien check.
            var check = await VerifyAsync(target, cancellationToken).ConfigureAwait(false);
            if (check.IsIntact)
            {
                return new BackupItemResult(manifest.DeviceName, manifest.PublishedInfName, manifest.Version, BackupItemState.Succeeded,
                    "Importiert und geprüft.", target, manifest.Files.Sum(f => f.Size));
            }

            failure = $"Nicht importiert: {check.FirstFailure?.Details}";
        }
        catch (OperationCanceledException)
        {
            // Removes the partial copy before the cancellation escapes.
            TryDelete(target);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Sicherung {Folder} konnte nicht importiert werden.", backup.Folder);
            failure = $"Nicht importiert: {exception.Message}";
        }

        // Reached after a failed check or a caught I/O or access error; the partial copy is
        // removed and no folder is returned.
        TryDelete(target);
        return new BackupItemResult(manifest.DeviceName, manifest.PublishedInfName, manifest.Version, BackupItemState.Failed, failure, null);
    }

    /// <summary>
    /// Windows-safe on every system: characters Windows forbids in names, control characters and
    /// whitespace become "_"; at most 40 characters are kept, outer dots and underscores trimmed;
    /// nothing left gives "Geraet". Example: "Intel(R) Wi-Fi 6 AX201" becomes "Intel(R)_Wi-Fi_6_AX201".
    /// </summary>
    public static string SafeName(string name)
    {
        // Each forbidden, control or whitespace character becomes one "_", so "A: B" gives "A__B".
        var cleaned = new string(name.Select(c => c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*'
            || char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        // The name is cut to 40 characters before trimming, so the result can be shorter than 40.
        // For example, " ..dev.." becomes "_..dev.." and then "dev".
        cleaned = cleaned[..Math.Min(cleaned.Length, 40)].Trim('_', '.');
        // Empty input, or a name made only of dots, underscores, whitespace or forbidden
        // characters, ends here as "Geraet".
        return cleaned.Length == 0 ? "Geraet" : cleaned;
    }

    /// <summary>
    /// Checks a folder against its manifest: the manifest is readable, names an INF, every file is
    /// there with its size and SHA-256. Files the manifest does not list only give a warning.
    /// </summary>
    public static async Task<IReadOnlyList<PackageCheck>> CheckAsync(string folder, string manifestName, CancellationToken cancellationToken)
    {
        // An unreadable manifest ends the check with a single failed entry, and no file is looked
        // at.
        var manifest = ReadManifest(Path.Combine(folder, manifestName));
        if (manifest is null)
        {
            return [new PackageCheck("Manifest", PackageCheckState.Failed, $"{manifestName} fehlt oder ist kein gültiges TreiberPilot-Manifest.")];
        }

        var missing = new List<string>();
        var changed = new List<string>();
        foreach (var file in manifest.Files)
        {
            // A missing file, a wrong size or a reparse point all count as missing. The SHA-256 is
            // computed only when the size already matches, so a size mismatch costs no hashing.
            var info = new FileInfo(Resolve(folder, file.Path));
            if (!info.Exists || info.Length != file.Size || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                missing.Add(file.Path);
            }
            else if (!string.Equals(await OfflineTransferService.HashAsync(info.FullName, cancellationToken).ConfigureAwait(false),
                         file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                changed.Add(file.Path);
            }
        }

        // Listed paths are normalized to "/" and compared ignoring case, so "sub\a.sys" in a
        // manifest matches the file found at sub/a.sys.
        var listed = manifest.Files.Select(f => string.Join('/', f.Path.Split('\\', '/'))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Collects files on disk that the manifest does not list, other than the manifest file
        // itself. Because of AllFiles, reparse points and inaccessible files never appear here.
        var extra = Directory.EnumerateFiles(folder, "*", AllFiles)
            .Select(f => Path.GetRelativePath(folder, f).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(p => p != manifestName && !listed.Contains(p))
            .ToList();

        // The four fixed checks always appear, in this order. Manifest is always Passed here,
        // because an unreadable manifest already returned above.
        List<PackageCheck> checks =
        [
            new("Manifest", PackageCheckState.Passed, $"{manifest.Files.Count} Dateien von {manifest.DeviceName}, Version {manifest.Version}."),
            Check("INF-Datei", manifest.Files.Any(f => f.Path.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)),
                "Die Sicherung enthält die INF-Datei des Pakets.", "Die Sicherung enthält keine INF-Datei – Windows kann sie nicht einspielen."),
            Check("Dateien", missing.Count == 0, "Alle Dateien sind vorhanden.", "Fehlt oder hat eine andere Größe: " + Names(missing)),
            Check("Prüfsummen", changed.Count == 0, "Alle SHA-256-Prüfsummen stimmen.", "Verändert: " + Names(changed)),
        ];
        // Unlisted files only give a warning and never fail the check.
        if (extra.Count > 0)
        {
            checks.Add(new PackageCheck("Weitere Dateien", PackageCheckState.Warning, "Nicht im Manifest: " + Names(extra)));
        }

        return checks;
    }

    private static PackageCheck Check(string name, bool passed, string passedText, string failedText) =>
        new(name, passed ? PackageCheckState.Passed : PackageCheckState.Failed, passed ? passedText : failedText);

    /// <summary>
    /// Lists at most five names; for example, seven names give the first five followed by " und 2
    /// weitere".
    /// </summary>
    private static string Names(IReadOnlyList<string> names) =>
        string.Join(", ", names.Take(5)) + (names.Count > 5 ? $" und {names.Count - 5} weitere" : "");

    /// <summary>
    /// Null for a missing, oversized or unreadable manifest, another tool or format version, or a
    /// file entry whose path leaves the folder or whose SHA-256 is malformed.
    /// </summary>
    private static DriverBackupManifest? ReadManifest(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The size limit is checked before the whole file is read as text.
            if (!info.Exists || info.Length > MaxManifestBytes)
            {
                return null;
            }

            // A document nested deeper than MaxDepth 16 throws JsonException and ends as null,
            // like any other parse failure.
            var manifest = JsonSerializer.Deserialize<DriverBackupManifest>(File.ReadAllText(path), Json);
            // Every file entry needs a path that IsSafeRelative accepts, a non-negative size and a
            // SHA-256 that matches Sha256Pattern. A single bad entry rejects the whole manifest.
            return manifest is { FormatVersion: 1, Tool: "TreiberPilot", Files: not null, HardwareIds: not null }
                   && manifest.Files.All(f => f is not null && OfflineTransferService.IsSafeRelative(f.Path) && f.Size >= 0
                                              && OfflineTransferService.Sha256Pattern().IsMatch(f.Sha256 ?? ""))
                ? manifest
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Every file below the folder with its "/"-separated relative path, size and SHA-256.</summary>
    private static async Task<IReadOnlyList<BackupFileEntry>> HashFilesAsync(string folder, CancellationToken cancellationToken)
    {
        var files = new List<BackupFileEntry>();
        // Sorting the full paths ordinally gives the same file order, and so the same manifest
        // content, for the same files on every run.
        foreach (var file in Directory.EnumerateFiles(folder, "*", AllFiles).Order(StringComparer.Ordinal))
        {
            // The path is relative to the folder and uses "/" as separator, the form that Resolve
            // and CheckAsync expect.
            files.Add(new BackupFileEntry(Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'),
                new FileInfo(file).Length, await OfflineTransferService.HashAsync(file, cancellationToken).ConfigureAwait(false)));
        }

        return files;
    }

    /// <summary>
    /// Builds a provisional result over the items so that its SucceededCount and FailedCount can be
    /// read. The outcome is Failed with no success, Succeeded with no failure, and
    /// PartiallySucceeded otherwise. Skipped items count only in the total: with SucceededCount 2,
    /// FailedCount 0 and one skipped item of three, the outcome is Succeeded and the message reads
    /// "2 von 3 Treiberpaketen gesichert und geprüft. 1 übersprungen."
    /// </summary>
    private static BackupRunResult Summarize(List<BackupItemResult> items, string directory, string done)
    {
        var result = new BackupRunResult(OperationOutcome.Failed, directory, items, "");
        var skipped = items.Count(i => i.State == BackupItemState.Skipped);
        return result with
        {
            Outcome = result.SucceededCount == 0 ? OperationOutcome.Failed
                : result.FailedCount == 0 ? OperationOutcome.Succeeded
                : OperationOutcome.PartiallySucceeded,
            Message = $"{result.SucceededCount} von {items.Count} Treiberpaketen {done} und geprüft."
                      + (result.FailedCount > 0 ? $" {result.FailedCount} fehlgeschlagen." : "")
                      + (skipped > 0 ? $" {skipped} übersprungen." : "")
        };
    }

    /// <summary>A relative manifest path with "/" or "\" below the folder.</summary>
    private static string Resolve(string folder, string relative) => Path.Combine([folder, .. relative.Split('\\', '/')]);

    /// <summary>An existing folder is never reused: "name", then "name-2", "name-3", …</summary>
    private static string NewFolder(string parent, string name)
    {
        var folder = Path.Combine(parent, name);
        // Tries name, then name-2, name-3 and so on until a path does not exist; for example, with
        // X and X-2 present the result is X-3.
        for (var suffix = 2; Directory.Exists(folder); suffix++)
        {
            folder = Path.Combine(parent, string.Create(CultureInfo.InvariantCulture, $"{name}-{suffix}"));
        }

        return folder;
    }

    private static bool IsInside(string folder, string parent)
    {
        // Takes the path from parent to folder. A rooted result means another drive, and ".." or a
        // leading "..\" means outside, while "." (the parent itself) and names like "..x" count as
        // inside. For example, parent C:\Imp gives "A" for C:\Imp\A (inside) and "..\Other" for
        // C:\Other (outside).
        var relative = Path.GetRelativePath(parent, Path.GetFullPath(folder));
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>A failed history write is logged; the backup itself stands.</summary>
    private async Task RecordAsync(DriverBackupRecord record)
    {
        try
        {
            // CancellationToken.None lets the history write go through even when the run's token
            // is already cancelled. Every exception is caught, so the backup result stays as it
            // is.
            await _records.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sicherung von {Device} konnte nicht im Verlauf gespeichert werden.", record.DeviceName);
        }
    }

    private void TryDelete(string folder)
    {
        try
        {
            // Does nothing for a folder that was never created. A folder that cannot be deleted is
            // only logged, so cleanup never replaces the failure that led to it.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Ordner {Folder} konnte nicht gelöscht werden.", folder);
        }
    }

    /// <summary>
    /// Accepts "oem" followed by digits and ".inf" in any case, such as "OEM12.INF"; "driver.inf"
    /// or an empty string does not match.
    /// </summary>
    [GeneratedRegex(@"^oem\d+\.inf$", RegexOptions.IgnoreCase)]
    private static partial Regex OemInfPattern();
}
