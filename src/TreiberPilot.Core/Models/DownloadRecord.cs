using System;

namespace TreiberPilot.Core.Models;

/// <summary>Immutable metadata for a package that has entered the app-owned download cache.</summary>
public sealed record DownloadRecord(
    string SourceName,
    string Version,
    string HardwareId,
    Uri SourceUri,
    string? PackagePath,
    long Bytes,
    string? Sha256,
    string Status,
    PackageVerification? Verification,
    string? ErrorMessage,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt);
