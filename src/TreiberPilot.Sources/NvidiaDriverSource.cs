/*
 * Looks up NVIDIA's newest driver for each present display adapter whose hardware ID matches the
 * NVIDIA PCI pattern, with one HTTP request per adapter, and turns each answer into a
 * DriverCandidate. SearchAsync selects the adapters, LookupAsync queries the configured address
 * and passes the JSON to Parse, and ToCandidate converts NVIDIA's version with WindowsVersion.
 * Network failures, timeouts and unreadable answers end the whole search with an empty result
 * whose state says which of these happened; a cancellation by the caller is passed on.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Sources;

/// <summary>Adresse der NVIDIA-Treibersuche; ein Lauf ohne Windows richtet sie auf diesen Rechner.</summary>
public sealed class NvidiaLookupOptions
{
    /// <summary>
    /// The query string is appended directly to this text, so the address must not carry a query
    /// part of its own.
    /// </summary>
    public Uri Address { get; set; } = new("https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php");
}

/// <summary>
/// Fragt bei NVIDIA den neuesten WHQL-Treiber (DCH, Windows 10/11 x64) für jede erkannte
/// GeForce-Grafikkarte ab und liefert ihn mit seiner Downloadadresse als Kandidaten.
/// </summary>
public sealed partial class NvidiaDriverSource : IDriverSource, IDisposable
{
    public const string Name = "NVIDIA";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly Uri _address;
    private readonly ILogger<NvidiaDriverSource> _logger;

    public NvidiaDriverSource(IOptions<NvidiaLookupOptions> options, ILogger<NvidiaDriverSource> logger)
    {
        // The 30-second limit applies to each request; when it elapses, HttpClient throws
        // TaskCanceledException without the caller's token being cancelled, and the first catch
        // reports that as TimedOut.
        _http = new HttpClient { Timeout = Timeout };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TreiberPilot");
        _address = options.Value.Address;
        _logger = logger;
    }

    public string SourceName => Name;

    public string DataTransferDescription => "Die Geräte-ID deiner NVIDIA-Grafikkarte an NVIDIA.";

    public async Task<DriverSourceResult> SearchAsync(IReadOnlyList<HardwareDevice> devices, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var started = DateTimeOffset.UtcNow;
        // For each adapter only the first hardware ID that matches the pattern is kept; adapters
        // with no match are dropped, and if none remain the result is NotApplicable.
        var gpus = devices
            .Where(d => d.IsPresent && string.Equals(d.DeviceClass, "Display", StringComparison.OrdinalIgnoreCase))
            .Select(d => (Device: d, Id: d.HardwareIds.Select(id => DevicePattern().Match(id)).FirstOrDefault(m => m.Success)))
            .Where(g => g.Id is not null)
            .ToList();
        if (gpus.Count == 0)
        {
            return DriverSourceResult.Empty(Name, DriverSourceState.NotApplicable, "Keine NVIDIA-Grafikkarte erkannt.");
        }

        var byDevice = new Dictionary<string, IReadOnlyList<DriverCandidate>>(StringComparer.Ordinal);
        try
        {
            // Requests run one after another; an error on any adapter discards the drivers already
            // found for the others.
            foreach (var (device, match) in gpus)
            {
                var driver = await LookupAsync(match!.Groups["dev"].Value, cancellationToken).ConfigureAwait(false);
                if (driver is not null)
                {
                    byDevice[device.Id] = [ToCandidate(driver, device, match.Value)];
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The cancellation check applies to both exception types, so a cancellation by the
            // caller is rethrown rather than reported.
            _logger.LogWarning(exception, "NVIDIA-Treibersuche nicht erreichbar.");
            return DriverSourceResult.Empty(Name,
                exception is TaskCanceledException ? DriverSourceState.TimedOut : DriverSourceState.Unavailable,
                "NVIDIA ist nicht erreichbar. Häufige Ursache: keine Internetverbindung.", DateTimeOffset.UtcNow - started);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            _logger.LogWarning(exception, "Antwort der NVIDIA-Treibersuche nicht lesbar.");
            return DriverSourceResult.Empty(Name, DriverSourceState.Failed,
                "Die Antwort von NVIDIA war nicht lesbar. Details stehen im Protokoll.", DateTimeOffset.UtcNow - started);
        }

        var message = byDevice.Count == 0
            ? "NVIDIA nennt keinen Treiber für die erkannte Grafikkarte."
            : $"NVIDIA bietet Treiber für {byDevice.Count} {(byDevice.Count == 1 ? "Grafikkarte" : "Grafikkarten")} an.";
        return new DriverSourceResult(Name, DriverSourceState.Searched, message, byDevice, DateTimeOffset.UtcNow - started);
    }

    private async Task<NvidiaDriverInfo?> LookupAsync(string deviceId, CancellationToken cancellationToken)
    {
        // deviceId is the four hex digits captured after DEV_, so it needs no escaping in the
        // query.
        var query = $"?func=DriverManualLookup&dID={deviceId}&osID=57&dch=1&isWHQL=1&languageCode=1031&numberOfResults=1";
        using var response = await _http.GetAsync(new Uri(_address + query), cancellationToken).ConfigureAwait(false);
        // A 404 means no driver for this device and is not an error; any other failing status
        // throws HttpRequestException.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var json = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
        return Parse(json.RootElement);
    }

    /// <summary>
    /// Reads the first entry of "IDS" with its "downloadInfo"; no entry means NVIDIA has no
    /// driver for the device. Texts come URL-encoded.
    /// </summary>
    public static NvidiaDriverInfo? Parse(JsonElement root)
    {
        // An IDS value that is not an array throws InvalidOperationException, and a missing
        // downloadInfo throws KeyNotFoundException; SearchAsync reports both as an unreadable
        // answer.
        if (!root.TryGetProperty("IDS", out var ids) || ids.GetArrayLength() == 0)
        {
            return null;
        }

        var info = ids[0].GetProperty("downloadInfo");
        // Only string values are read and URL-decoded, so "GeForce%20Game%20Ready" becomes
        // "GeForce Game Ready"; missing or non-string values give null.
        string? Text(string name) =>
            info.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? Uri.UnescapeDataString(value.GetString()!)
                : null;
        Uri? Link(string name) => Uri.TryCreate(Text(name), UriKind.Absolute, out var uri) ? uri : null;

        // Version is the only required field; a missing date, a non-absolute link or a non-numeric
        // size becomes null, and WHQL is true only for the exact text "1".
        return new NvidiaDriverInfo(
            Text("Version") ?? throw new FormatException("NVIDIA nennt keine Version."),
            DateTimeOffset.TryParse(Text("ReleaseDateTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var date) ? date : null,
            Text("IsWHQL") == "1",
            Text("Name"),
            Link("DetailsURL"),
            Link("DownloadURL"),
            long.TryParse(Text("DownloadURLFileSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes) ? bytes : null);
    }

    /// <summary>
    /// NVIDIA's version 546.33 is the end of the Windows driver version 31.0.15.4633; the first two
    /// parts follow NVIDIA's release branch: 32.0 from release 555 on, 31.0 from 515, 30.0 before.
    /// </summary>
    public static string WindowsVersion(string nvidiaVersion)
    {
        // Traced: "560.94" gives the digits "56094", release 560 gives the prefix 32.0 and the
        // first digit 5 gives 15, so the result is 32.0.15.6094. "1234.56" keeps its last five
        // digits "23456" and becomes 30.0.12.3456. Inputs with fewer than five digits or with any
        // other character come back unchanged.
        var digits = nvidiaVersion.Replace(".", "", StringComparison.Ordinal);
        if (digits.Length < 5 || !digits.All(char.IsAsciiDigit))
        {
            return nvidiaVersion;
        }

        digits = digits[^5..];
        var release = int.Parse(digits[..3], CultureInfo.InvariantCulture);
        var prefix = release >= 555 ? "32.0" : release >= 515 ? "31.0" : "30.0";
        return $"{prefix}.{10 + (digits[0] - '0')}.{digits[1..]}";
    }

    private static DriverCandidate ToCandidate(NvidiaDriverInfo driver, HardwareDevice device, string hardwareId) => new()
    {
        Source = Name,
        Manufacturer = "NVIDIA",
        Title = driver.Name,
        Version = WindowsVersion(driver.Version),
        VendorVersion = driver.Version,
        DriverDate = driver.ReleaseDate,
        HardwareId = device.HardwareIds.First(id => id.StartsWith(hardwareId, StringComparison.OrdinalIgnoreCase)),
        SignerName = driver.IsWhql ? "Microsoft Windows Hardware Compatibility Publisher (WHQL laut NVIDIA)" : null,
        OperatingSystem = "Windows 10/11",
        Architecture = "x64",
        DownloadUri = driver.DownloadUri,
        DownloadSizeBytes = driver.DownloadBytes,
        OfficialSourceUri = driver.DetailsUri,
    };

    [GeneratedRegex(@"^PCI\\VEN_10DE&DEV_(?<dev>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DevicePattern();

    public void Dispose() => _http.Dispose();
}
