using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Security;

/// <summary>
/// Prüft ein installiertes Fremdhersteller-Treiberpaket im Windows-Treiberspeicher: die Signatur
/// seines Katalogs und, ob jede Datei des Pakets unverändert in diesem Katalog steht. Verändert nichts.
/// </summary>
public sealed class InstalledDriverSignatureChecker(IDriverSignatureVerifier signatures, ILogger<InstalledDriverSignatureChecker> logger)
    : IInstalledDriverSignatureChecker
{
    /// <param name="publishedInfName">The name Windows gave the package, e.g. <c>oem12.inf</c>.</param>
    /// <param name="originalInfName">The INF's own name, which names its driver-store folder; may be
    /// null while the caller has not loaded it yet.</param>
    /// <exception cref="IOException">A file of the package cannot be read.</exception>
    public Task<InstalledSignatureCheck> VerifyAsync(string publishedInfName, string originalInfName, CancellationToken cancellationToken) =>
        Task.Run(() => Verify(publishedInfName, originalInfName, cancellationToken), cancellationToken);

    private InstalledSignatureCheck Verify(string publishedInfName, string? originalInfName, CancellationToken cancellationToken)
    {
        if (!IsPlainInfName(publishedInfName) || !IsPlainInfName(originalInfName))
        {
            return Unreadable("Der Name des installierten Treiberpakets ist nicht bekannt; die Treiberdetails sind noch nicht geladen.");
        }
        var windows = Environment.GetEnvironmentVariable("SystemRoot");
        var published = Path.Combine(windows ?? "", "INF", publishedInfName);
        if (windows is null || !File.Exists(published))
        {
            return Unreadable($"{publishedInfName} wurde im Windows-Ordner nicht gefunden.");
        }

        // The store keeps every staged version in its own "<original>.inf_<arch>_<hash>" folder.
        // The installed one holds an INF identical to the published copy.
        var repository = Path.Combine(windows, "System32", "DriverStore", "FileRepository");
        var publishedBytes = File.ReadAllBytes(published);
        var folder = Directory.Exists(repository)
            ? Directory.EnumerateDirectories(repository, originalInfName + "_*")
                .FirstOrDefault(d => File.Exists(Path.Combine(d, originalInfName))
                                     && File.ReadAllBytes(Path.Combine(d, originalInfName)).AsSpan().SequenceEqual(publishedBytes))
            : null;
        if (folder is null)
        {
            return Unreadable($"Zu {publishedInfName} ({originalInfName}) wurde im Treiberspeicher kein passender Paketordner gefunden.");
        }

        var inf = InfReader.Read(Path.Combine(folder, originalInfName));
        var catalog = inf.CatalogFile is null ? null : Path.GetFullPath(Path.Combine(folder, inf.CatalogFile));
        var prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        if (catalog is null || !catalog.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(catalog))
        {
            return new InstalledSignatureCheck(SignatureStatus.Unsigned, "",
                $"{originalInfName} nennt keine vorhandene Katalogdatei (.cat) – das Paket ist nicht signiert.", folder);
        }
        var catalogSignature = signatures.VerifyFile(catalog);
        if (catalogSignature.Status != SignatureStatus.Signed)
        {
            return new InstalledSignatureCheck(catalogSignature.Status, catalogSignature.SignerName,
                $"Treiberkatalog {Path.GetFileName(catalog)}: {catalogSignature.Details}", folder);
        }

        // The INF itself is checked along with the files it lists; a name that leaves the folder
        // counts as missing.
        var problems = new List<string>();
        var separately = new List<string>();
        var checkedFiles = 0;
        foreach (var file in inf.SourceFiles.Prepend(originalInfName))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(Path.Combine(folder, file));
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                problems.Add($"{file} fehlt");
                continue;
            }
            checkedFiles++;
            var member = signatures.VerifyCatalogMember(catalog, path);
            if (member.Status == SignatureStatus.Signed)
            {
                continue;
            }
            if (signatures.VerifyFile(path).Status == SignatureStatus.Signed)
            {
                separately.Add(file);
                continue;
            }
            problems.Add(member.Details.TrimEnd('.'));
        }

        var signer = catalogSignature.SignerName;
        var revocation = catalogSignature.RevocationChecked ? "" : " Die Sperrprüfung war nicht möglich.";
        logger.LogInformation("Signaturprüfung {Published} ({Folder}): {Checked} Dateien, {Problems} Abweichungen, {Separately} einzeln signiert",
            publishedInfName, folder, checkedFiles, problems.Count, separately.Count);
        // A package with a file that is missing or not in its valid catalog is not intact as a whole.
        if (problems.Count > 0)
        {
            return new InstalledSignatureCheck(SignatureStatus.Invalid, signer,
                $"{problems.Count} von {checkedFiles + problems.Count(static p => p.EndsWith(" fehlt", StringComparison.Ordinal))} Dateien des Pakets " +
                $"weichen vom signierten Katalog ab, z. B. {string.Join("; ", problems.Take(3))}.",
                folder, checkedFiles, separately.Count);
        }
        return new InstalledSignatureCheck(SignatureStatus.Signed, signer,
            separately.Count == 0
                ? $"Katalog {Path.GetFileName(catalog)} gültig signiert von {signer}; alle {checkedFiles} Dateien stehen unverändert darin.{revocation}"
                : $"Katalog {Path.GetFileName(catalog)} gültig signiert von {signer}; {checkedFiles - separately.Count} von {checkedFiles} Dateien stehen unverändert darin, " +
                  $"{separately.Count} weitere ({string.Join(", ", separately.Take(3))}{(separately.Count > 3 ? " …" : "")}) sind einzeln gültig signiert.{revocation}",
            folder, checkedFiles, separately.Count);
    }

    private static InstalledSignatureCheck Unreadable(string details) => new(SignatureStatus.Unknown, "", details);

    /// <summary>Only a bare "*.inf" file name is used to build a path.</summary>
    private static bool IsPlainInfName([NotNullWhen(true)] string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
        && name == Path.GetFileName(name)
        && name.IndexOfAny(['/', '\\', ':', '*', '?']) < 0
        && name.Trim('.').Length > 4;
}
