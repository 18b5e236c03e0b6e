using System;
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Models;

/// <summary>The result of checking the signatures of an installed driver package.</summary>
public sealed record InstalledSignatureCheck(
    SignatureStatus Status,
    string SignerName,
    string Details,
    string? PackageFolder = null,
    int FilesChecked = 0,
    int FilesSignedSeparately = 0);

/// <summary>Diagnostic progress while a package is cached.</summary>
public sealed record DownloadProgress(
    string Stage,
    long BytesReceived,
    long? TotalBytes)
{
    /// <summary>Completion fraction when the response advertised a length.</summary>
    public double? Fraction => TotalBytes is > 0
        ? Math.Clamp((double)BytesReceived / TotalBytes.Value, 0d, 1d)
        : null;
}

/// <summary>The trust decision for a verified file.</summary>
public sealed record SignatureVerificationResult(
    SignatureStatus Status,
    string SignerName,
    string Thumbprint,
    bool RevocationChecked,
    string Details);
