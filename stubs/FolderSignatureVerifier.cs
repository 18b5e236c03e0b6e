// Stand-in for WinVerifyTrust and the catalog lookup of WinTrustSignatureVerifier: the machine
// folder's signatures.json names signed files by their SHA-256 (signer, status, revocation checked)
// and lists, per catalog SHA-256, the SHA-256 of its members. The files asked about are hashed for real.
using System.Security.Cryptography;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Stubs;

/// <summary>The machine's signature list (signatures.json).</summary>
public sealed record SignatureList
{
    public IReadOnlyList<FileSignature> Files { get; init; } = [];
    public IReadOnlyList<CatalogListing> Catalogs { get; init; } = [];
}

/// <summary>The signature a file with this SHA-256 carries.</summary>
public sealed record FileSignature(string Sha256, string Signer, SignatureStatus Status = SignatureStatus.Signed,
    bool RevocationChecked = true, string Thumbprint = "");

/// <summary>The member hashes the catalog with this SHA-256 lists.</summary>
public sealed record CatalogListing(string Sha256, IReadOnlyList<string> Members);

public sealed class FolderSignatureVerifier(MachineFolder machine) : IDriverSignatureVerifier
{
    public SignatureVerificationResult VerifyFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new(SignatureStatus.Unknown, "", "", false, $"{Path.GetFileName(filePath)} wurde nicht gefunden.");
        }
        var hash = Hash(filePath);
        var entry = List().Files.FirstOrDefault(f => f.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
        // A file counts as unsigned whenever its hash is not listed, even if it carries an
        // embedded Authenticode signature; WinVerifyTrust reads the file's own signature instead.
        return entry is null
            ? new(SignatureStatus.Unsigned, "", "", false, $"{Path.GetFileName(filePath)}: hat keine Signatur.")
            : new(entry.Status, entry.Signer, entry.Thumbprint, entry.RevocationChecked && entry.Status == SignatureStatus.Signed,
                $"{Path.GetFileName(filePath)} (Signatur von {entry.Signer}): {Text(entry.Status)}");
    }

    public SignatureVerificationResult VerifyCatalogMember(string catalogPath, string filePath)
    {
        var catalog = VerifyFile(catalogPath);
        if (catalog.Status != SignatureStatus.Signed || !File.Exists(filePath))
        {
            return File.Exists(filePath) ? catalog : VerifyFile(filePath);
        }
        var catalogHash = Hash(catalogPath);
        var fileHash = Hash(filePath);
        var listed = List().Catalogs.Any(c => c.Sha256.Equals(catalogHash, StringComparison.OrdinalIgnoreCase)
            && c.Members.Contains(fileHash, StringComparer.OrdinalIgnoreCase));
        var name = $"{Path.GetFileName(filePath)} laut Katalog {Path.GetFileName(catalogPath)}";
        return listed
            ? catalog with { Details = $"{name} (Signatur von {catalog.SignerName}): gültig signiert." }
            : new(SignatureStatus.Unsigned, "", "", false, $"{name}: steht nicht im Katalog.");
    }

    private static string Text(SignatureStatus status) => status switch
    {
        SignatureStatus.Signed => "gültig signiert.",
        SignatureStatus.Unsigned => "hat keine Signatur.",
        SignatureStatus.Revoked => "ist mit einem widerrufenen Zertifikat signiert.",
        SignatureStatus.Untrusted => "ist signiert, aber das Zertifikat ist nicht vertrauenswürdig.",
        SignatureStatus.Invalid => "wurde nach dem Signieren verändert.",
        _ => "konnte nicht geprüft werden.",
    };

    private SignatureList List() => machine.Read<SignatureList>(MachineFolder.SignaturesFile) ?? new SignatureList();

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
