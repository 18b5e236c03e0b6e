/*
 * Validates a downloaded driver package step by step and returns a PackageVerification holding
 * every check recorded so far. VerifyAsync checks the download origin and the package signature,
 * computes a SHA-256 fingerprint, extracts into workDirectory/Treiber, picks an INF naming one of
 * the device's IDs and compares its version with the offer. It then verifies the catalog's
 * signature and each file the INF lists. The first failing check ends the run, and the result
 * carries whatever hash, directory and INF path were known at that point. Blocking signature and
 * extraction work runs on thread-pool tasks through the injected verifier and extractor.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Security;

/// <summary>Prüft ein heruntergeladenes Treiberpaket in drei Schritten.
/// (1) Das Paket selbst stammt vom Anbieter und ist vom erwarteten Herausgeber gültig signiert.
/// (2) Es entpackt sich, ohne ausgeführt zu werden, und enthält einen Treiber, der zu diesem Gerät passt.
/// (3) Die Dateien, die installiert würden, sind in einer signierten Katalogdatei aufgelistet.</summary>
public sealed class SecurePackageValidator : IDriverSecurityService
{
    /// <summary>Aussteller der von Microsoft geprüften (WHQL) Gerätetreiberkataloge.</summary>
    public const string WhqlSigner = "Microsoft Windows Hardware Compatibility Publisher";

    private readonly IDriverSignatureVerifier _signatures;
    private readonly SafePackageExtractor _extractor;
    private readonly ILogger<SecurePackageValidator> _logger;

    /// <summary>
    /// The extractor is optional. The default one's first limit is computed in long, 6 × 1024³
    /// bytes, because that product overflows int.
    /// </summary>
    public SecurePackageValidator(IDriverSignatureVerifier signatures, ILogger<SecurePackageValidator> logger, SafePackageExtractor? extractor = null)
    {
        _signatures = signatures;
        _logger = logger;
        _extractor = extractor ?? new SafePackageExtractor(6L * 1024 * 1024 * 1024, 20000, 16);
    }

    /// <summary>
    /// Returns early on every failure, so the Outcome fields fill up as the steps progress. The
    /// hash is set from step 2 onward, the directory once extraction succeeded, and the INF path
    /// once a matching INF was found.
    /// </summary>
    public async Task<PackageVerification> VerifyAsync(
        string packagePath, Uri sourceUri, DriverCandidate candidate, HardwareDevice device, string workDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(device);
        var checks = new List<PackageCheck>();

        // Appends before logging, so the checks list keeps the order in which the steps ran.
        void Record(string name, PackageCheckState state, string details)
        {
            checks.Add(new PackageCheck(name, state, details));
            _logger.LogInformation("Paketprüfung {Source} {Version} – {Check}: {State} – {Details}",
                candidate.Source, candidate.Version, name, state, details);
        }
        // Bundles the checks with what is known so far. The passing path returns through it too.
        PackageVerification Outcome(string? sha = null, string? dir = null, string? inf = null) => new(checks, sha, dir, inf);

        // (0) Woher die Datei kommt: amtlicher Anbieter, HTTPS.
        if (!DownloadOriginPolicy.IsAllowed(candidate.Source, sourceUri))
        {
            Record("Herkunft", PackageCheckState.Failed, $"Die Adresse {sourceUri.Host} gehört nicht zu {candidate.Source} oder nutzt kein HTTPS.");
            return Outcome();
        }
        Record("Herkunft", PackageCheckState.Passed, $"Geladen über HTTPS von {sourceUri.Host} ({candidate.Source}).");

        // (1) Signatur des Pakets – ohne sie wird nichts gelesen.
        var signature = await Task.Run(() => _signatures.VerifyFile(packagePath), cancellationToken).ConfigureAwait(false);
        // Looked up before the signature test because the per-file fallback in the catalog loop
        // reuses it.
        var expectedSigner = DownloadOriginPolicy.ExpectedSigner(candidate.Source);
        if (signature.Status != SignatureStatus.Signed)
        {
            Record("Signatur des Pakets", PackageCheckState.Failed, signature.Details);
            return Outcome();
        }
        // When the source has no expected signer, any valid signature is accepted here.
        if (expectedSigner is not null && !string.Equals(signature.SignerName, expectedSigner, StringComparison.OrdinalIgnoreCase))
        {
            Record("Signatur des Pakets", PackageCheckState.Failed,
                $"Signiert von „{signature.SignerName}“, erwartet wird „{expectedSigner}“.");
            return Outcome();
        }
        Record("Signatur des Pakets",
            signature.RevocationChecked ? PackageCheckState.Passed : PackageCheckState.Warning, signature.Details);

        // (2) Prüfsumme – als Fingerabdruck für das Protokoll.
        var sha256 = await ComputeSha256Async(packagePath, cancellationToken).ConfigureAwait(false);
        Record("Prüfsumme (SHA-256)", PackageCheckState.NotApplicable,
            $"{sha256} – {candidate.Source} veröffentlicht keinen authentisierten Vergleichswert; die Echtheit belegt die Signatur.");

        // (3) Entpacken – alles weitere liest nur die entpackten Dateien.
        var extract = Path.Combine(workDirectory, "Treiber");
        try
        {
            // Old contents are removed first because the INF search enumerates everything under
            // this directory, so leftovers from an earlier run would otherwise be matched.
            if (Directory.Exists(extract))
            {
                Directory.Delete(extract, recursive: true);
            }
            var contents = await Task.Run(
                () => _extractor.Extract(packagePath, extract, IncludeFilter(candidate.Source), cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // Zero files can also result from the include filter, for example an NVIDIA package
            // with no Display.Driver/ entries.
            if (contents.Files == 0)
            {
                Record("Entpacken", PackageCheckState.Failed, "Das Paket enthält keine Treiberdateien.");
                return Outcome(sha256);
            }
            Record("Entpacken", PackageCheckState.Passed, $"{contents.Files} Dateien ({contents.Bytes / 1048576} MB) sicher entpackt – ohne das Paket auszuführen.");
        }
        catch (Exception ex) when (ex is UnsafePackageException or InvalidOperationException or IOException or SharpCompress.Common.SharpCompressException)
        {
            // Only the listed exception types become a failed check; anything else, including
            // cancellation, propagates. Only an UnsafePackageException's own message reaches the
            // report; other messages are replaced by a generic text and logged.
            Record("Entpacken", PackageCheckState.Failed,
                ex is UnsafePackageException ? ex.Message : "Das Paket ist beschädigt oder unvollständig und konnte nicht entpackt werden.");
            _logger.LogWarning(ex, "Paket {Path} konnte nicht entpackt werden.", packagePath);
            return Outcome(sha256);
        }

        // (4) Passt ein Treiber im Paket auf dieses Gerät, und passt seine Version zum Angebot?
        var deviceIds = device.HardwareIds.Concat(device.CompatibleIds).Select(static i => i.ToUpperInvariant()).ToHashSet();
        // Unreadable INFs come back as null from TryRead and are dropped by OfType.
        var infs = Directory.EnumerateFiles(extract, "*.inf", SearchOption.AllDirectories)
            .Select(TryRead).OfType<InfInfo>().ToList();
        // An INF naming an exact hardware ID wins over one that only matches a compatible ID.
        var inf = infs.FirstOrDefault(i => i.HardwareIds.Overlaps(device.HardwareIds.Select(static h => h.ToUpperInvariant())))
                  ?? infs.FirstOrDefault(i => i.HardwareIds.Overlaps(deviceIds));
        if (inf is null)
        {
            Record("Passt zum Gerät", PackageCheckState.Failed,
                $"Keine INF-Datei im Paket nennt eine Hardware-ID von „{device.DeviceName}“ für Windows x64.");
            return Outcome(sha256, extract);
        }
        // Reports the ID that matched, preferring a hardware ID in the same way the selection
        // above does.
        var matchedId = inf.HardwareIds.Intersect(device.HardwareIds.Select(static h => h.ToUpperInvariant())).FirstOrDefault()
                        ?? inf.HardwareIds.Intersect(deviceIds).First();
        Record("Passt zum Gerät", PackageCheckState.Passed,
            $"{Path.GetFileName(inf.Path)} nennt {matchedId} (Windows x64, Klasse {inf.ClassName ?? "unbekannt"}).");
        // The comparison ignores case, and an INF without a version fails against any offered
        // version.
        if (!string.Equals(inf.Version, candidate.Version, StringComparison.OrdinalIgnoreCase))
        {
            Record("Version", PackageCheckState.Failed, $"Die INF-Datei nennt Version {inf.Version ?? "keine"}, angeboten war {candidate.Version}.");
            return Outcome(sha256, extract, inf.Path);
        }
        Record("Version", PackageCheckState.Passed, $"Version {inf.Version} wie angeboten.");

        // (5) Katalog und installierte Dateien.
        var infDirectory = Path.GetDirectoryName(inf.Path)!;
        // The catalog is looked up next to the INF, as named in the INF.
        var catalogPath = inf.CatalogFile is null ? null : Path.Combine(infDirectory, inf.CatalogFile);
        if (catalogPath is null || !File.Exists(catalogPath))
        {
            Record("Treiberkatalog", PackageCheckState.Failed,
                "Das Paket hat keine Katalogdatei (.cat) – unsignierte Treiber werden nicht installiert.");
            return Outcome(sha256, extract, inf.Path);
        }
        var catalogSignature = await Task.Run(() => _signatures.VerifyFile(catalogPath), cancellationToken).ConfigureAwait(false);
        if (catalogSignature.Status != SignatureStatus.Signed)
        {
            Record("Treiberkatalog", PackageCheckState.Failed, catalogSignature.Details);
            return Outcome(sha256, extract, inf.Path);
        }
        // WHQL only decides between pass and warning; a catalog validly signed by anyone else
        // still lets the file check run.
        var msWhql = string.Equals(catalogSignature.SignerName, WhqlSigner, StringComparison.OrdinalIgnoreCase);
        Record("Treiberkatalog", msWhql && catalogSignature.RevocationChecked ? PackageCheckState.Passed : PackageCheckState.Warning,
            msWhql ? catalogSignature.Details + " Von Microsoft geprüft (WHQL)."
                   : catalogSignature.Details + " Nicht von Microsoft (WHQL) signiert.");

        var problems = new List<string>();
        var selfSigned = new List<string>();
        var checkedFiles = 0;
        // The trailing separator stops a sibling path from passing the prefix test. With
        // infDirectory C:\w\Treiber\Disp, a file resolving to C:\w\Treiber\Disp2\a.sys does not
        // start with C:\w\Treiber\Disp\ and is reported as missing, as is any ..\ path leaving the
        // directory.
        var infDirectoryPrefix = Path.TrimEndingDirectorySeparator(infDirectory) + Path.DirectorySeparatorChar;
        await Task.Run(() =>
        {
            // The INF itself is prepended so it must also be covered by the catalog.
            foreach (var file in inf.SourceFiles.Prepend(Path.GetFileName(inf.Path)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = Path.GetFullPath(Path.Combine(infDirectory, file));
                if (!path.StartsWith(infDirectoryPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                {
                    problems.Add($"{file} fehlt");
                    continue;
                }
                checkedFiles++;
                // Catalog membership is tried first; a direct signature is consulted only for
                // files the catalog does not vouch for.
                var inCatalog = _signatures.VerifyCatalogMember(catalogPath, path);
                if (inCatalog.Status == SignatureStatus.Signed)
                {
                    continue;
                }

                // Dateien, die nicht im Katalog stehen, aber selbst gültig vom erwarteten
                // Herausgeber signiert sind, werden gesondert gezählt.
                var direct = _signatures.VerifyFile(path);
                if (direct.Status == SignatureStatus.Signed && expectedSigner is not null
                    && string.Equals(direct.SignerName, expectedSigner, StringComparison.OrdinalIgnoreCase))
                {
                    selfSigned.Add(file);
                    continue;
                }
                problems.Add($"{file}: {inCatalog.Details}");
            }
        }, cancellationToken).ConfigureAwait(false);
        if (problems.Count > 0)
        {
            Record("Dateien im Katalog", PackageCheckState.Failed,
                $"{problems.Count} von {checkedFiles + problems.Count(static p => p.EndsWith(" fehlt", StringComparison.Ordinal))} Dateien weichen ab, z. B. {string.Join("; ", problems.Take(3))}.");
            return Outcome(sha256, extract, inf.Path);
        }
        if (selfSigned.Count > 0)
        {
            Record("Dateien im Katalog", PackageCheckState.Warning,
                $"{checkedFiles - selfSigned.Count} von {checkedFiles} Dateien stehen unverändert im signierten Katalog. " +
                $"{selfSigned.Count} weitere ({string.Join(", ", selfSigned.Take(3))}{(selfSigned.Count > 3 ? " …" : "")}) " +
                $"stehen nicht im Katalog, sind aber einzeln gültig von {expectedSigner} signiert.");
            // The warning path and the passing path both return the INF's directory rather than
            // the extraction root.
            return Outcome(sha256, infDirectory, inf.Path);
        }
        Record("Dateien im Katalog", PackageCheckState.Passed, $"Alle {checkedFiles} Dateien laut INF stehen unverändert im signierten Katalog.");
        return Outcome(sha256, infDirectory, inf.Path);
    }

    /// <summary>Bei NVIDIA wird nur der Anzeigetreiber entpackt; bei allen anderen Quellen bleibt alles.</summary>
    public static Func<string, bool>? IncludeFilter(string source) =>
        source.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase)
            ? key => key.StartsWith("Display.Driver/", StringComparison.OrdinalIgnoreCase)
            : null;

    /// <summary>
    /// Reads with a 1 MiB buffer in shared read mode and returns the 32-byte hash as 64 uppercase
    /// hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Only I/O, access and format errors are caught; such an INF is logged and skipped, while
    /// other exceptions propagate.
    /// </summary>
    private InfInfo? TryRead(string path)
    {
        try
        {
            return InfReader.Read(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            _logger.LogWarning(ex, "INF-Datei {Path} nicht lesbar.", path);
            return null;
        }
    }
}
