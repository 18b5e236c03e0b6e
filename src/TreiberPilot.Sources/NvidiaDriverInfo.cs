/*
 * Holds one driver release's version, date, WHQL flag, links and optional download size.
 */
using System.Text.Json;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Sources;

public sealed record NvidiaDriverInfo(
    string Version,
    DateTimeOffset? ReleaseDate,
    bool IsWhql,
    string? Name,
    Uri? DetailsUri,
    Uri? DownloadUri,
    long? DownloadBytes = null);
