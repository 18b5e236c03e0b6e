/*
 * Asks a searcher for driver offers from Windows Update and turns them into driver candidates for
 * each device. SearchAsync first checks for a policy restriction. It then runs the blocking search
 * on a pool thread, bounded by a timeout, and turns timeouts and the listed exceptions into empty
 * results with a German message. The offers it gets back go through the static Map, which keeps
 * each present device whose hardware or compatible IDs equal an offer's trimmed hardware ID.
 * ToCandidate builds each candidate and takes its version from the title via VersionFromTitle,
 * while Describe turns a failure HRESULT into a message for the user.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Sources;

/// <summary>
/// Driver offers via Windows Update.
///
/// Manufacturer is taken from the search result's Provider property,
/// not parsed from the free-form update title.
/// </summary>
public sealed class WindowsUpdateDriverSource : IDriverSource
{
    public const string Name = "Windows Update";

    private readonly IWindowsUpdateDriverSearcher _searcher;
    private readonly ILogger<WindowsUpdateDriverSource> _logger;
    /// <summary>
    /// Bounds only how long SearchAsync waits for the search, not how long the search itself may
    /// run.
    /// </summary>
    private readonly TimeSpan _timeout;

    public WindowsUpdateDriverSource(IWindowsUpdateDriverSearcher searcher, ILogger<WindowsUpdateDriverSource> logger, TimeSpan? timeout = null)
    {
        _searcher = searcher;
        _logger = logger;
        _timeout = timeout ?? TimeSpan.FromMinutes(5);
    }

    public string SourceName => Name;

    public string DataTransferDescription
        => "Hardware-IDs deiner Geräte und die Windows-Version an Microsoft (wie bei „Nach Updates suchen“).";

    public async Task<DriverSourceResult> SearchAsync(IReadOnlyList<HardwareDevice> devices, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(devices);
        Stopwatch sw = Stopwatch.StartNew();

        // A non-empty restriction text ends the call before any search starts and becomes the
        // result message, with a default elapsed time instead of the stopwatch value.
        string? blocked = _searcher.GetPolicyRestriction();
        if (!string.IsNullOrEmpty(blocked))
        {
            return DriverSourceResult.Empty(Name, DriverSourceState.Unavailable, blocked, default);
        }

        IReadOnlyList<WindowsUpdateDriverInfo> offers;
        try
        {
            // WaitAsync stops waiting after _timeout (default 5 min); the
            // search itself is started with CancellationToken.None and is
            // not cancelled.
            offers = await Task.Run(_searcher.SearchDrivers, CancellationToken.None)
                .WaitAsync(_timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Windows-Update-Suche hat das Zeitlimit von {Timeout} überschritten.", _timeout);
            return DriverSourceResult.Empty(
                Name,
                DriverSourceState.TimedOut,
                "Windows Update hat nicht rechtzeitig geantwortet. Versuche es später erneut.",
                sw.Elapsed);
        }
        catch (COMException exception)
        {
            _logger.LogWarning(exception, "Windows-Update-Suche fehlgeschlagen (0x{HResult:X8}).", exception.HResult);
            return DriverSourceResult.Empty(Name, DriverSourceState.Failed, Describe(exception.HResult), sw.Elapsed);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            _logger.LogWarning(exception, "Windows-Update-Suche nicht möglich.");
            return DriverSourceResult.Empty(Name, DriverSourceState.Failed, "Windows Update konnte nicht abgefragt werden. Details stehen im Protokoll.", sw.Elapsed);
        }

        Dictionary<string, IReadOnlyList<DriverCandidate>> byDevice = Map(devices, offers);
        sw.Stop();

        // deviceCount counts only devices with at least one candidate, because Map adds no entry
        // for the others; matched sums candidates, so one offer matching two devices counts twice.
        int deviceCount = byDevice.Count;
        int matched = byDevice.Values.Sum(list => list.Count);
        // Picks among three cases: no offers at all, some candidates matched, or offers that fit
        // no present device; for example, 3 candidates on 1 device gives "Windows Update bietet 3
        // Treiber für 1 Gerät an."
        string message = offers.Count == 0
            ? "Windows Update bietet derzeit keine Treiber für diesen PC an."
            : matched > 0
                ? $"Windows Update bietet {matched} Treiber für {deviceCount} {(deviceCount == 1 ? "Gerät" : "Geräte")} an."
                : $"Windows Update bietet {offers.Count} Treiber an, keiner passt zu einem angeschlossenen Gerät.";

        _logger.LogInformation(
            "Windows Update: {Offers} Treiberangebote, {Matched} zugeordnet ({Duration} ms).",
            offers.Count, matched, (long)sw.Elapsed.TotalMilliseconds);

        return new DriverSourceResult(Name, DriverSourceState.Searched, message, byDevice, sw.Elapsed);
    }

    /// <summary>
    /// Pure mapping: driver offers → candidates per device,
    /// filtered to the device's own hardware IDs/compatible-IDs.
    /// </summary>
    public static Dictionary<string, IReadOnlyList<DriverCandidate>> Map(
        IReadOnlyList<HardwareDevice> devices,
        IReadOnlyList<WindowsUpdateDriverInfo> offers)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(offers);

        // Keys are device.Id, compared ordinally; if two present devices share an Id, the later
        // device's candidates replace the earlier one's.
        var byDevice = new Dictionary<string, IReadOnlyList<DriverCandidate>>(StringComparer.Ordinal);

        foreach (HardwareDevice device in devices.Where(d => d.IsPresent))
        {
            // Matching is exact, case-insensitive equality against the offer's trimmed ID, while
            // the device's own IDs are not trimmed; offers with a blank hardware ID never match.
            List<DriverCandidate> candidates = offers
                .Where(o => !string.IsNullOrWhiteSpace(o.HardwareId) && (
                    device.HardwareIds.Contains(o.HardwareId.Trim(), StringComparer.OrdinalIgnoreCase) ||
                    device.CompatibleIds.Contains(o.HardwareId.Trim(), StringComparer.OrdinalIgnoreCase)))
                .Select(ToCandidate)
                .ToList();

            if (candidates.Count > 0)
            {
                byDevice[device.Id] = candidates;
            }
        }

        return byDevice;
    }

    private static DriverCandidate ToCandidate(WindowsUpdateDriverInfo offer) => new()
    {
        Source = Name,
        // Provider is the driver's publisher; the free-form title is not
        // parsed for the manufacturer.
        Manufacturer = (offer.Provider ?? offer.Manufacturer ?? "").Trim(),
        Title = offer.Title,
        WindowsUpdateId = Guid.TryParse(offer.UpdateId, out Guid updateId) ? updateId.ToString("D") : null,
        Version = VersionFromTitle(offer.Title) ?? "",
        DriverDate = offer.DriverDate,
        HardwareId = offer.HardwareId.Trim(),
        ClassName = offer.DriverClass,
        SignerName = "Microsoft (Verteilung über Windows Update)",
        IsMatchedByWindows = true,
        OperatingSystem = "Windows 11",
        Architecture = "x64",
        OfficialSourceUri = offer.SupportUri is { Scheme: "https" } uri ? uri : null,
    };

    // The last " - "-separated segment of the title is taken as the
    // version; a version wrapped in parentheses is unwrapped. Anything
    // that does not look like 2 to 4 numeric components yields no
    // version at all rather than a wrong one.
    public static string? VersionFromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;

        // A title without " - " is taken whole; for example, "Vendor - Display - 31.0.101.4502"
        // yields the segment "31.0.101.4502".
        string lastSegment = title.Split(" - ")[^1].Trim();
        // For example, "Foo - Driver (1.2.3)" gives the segment "Driver (1.2.3)", which is reduced
        // to "1.2.3". Without a '(', the segment keeps its ')' and then fails the digit check
        // below.
        if (lastSegment is [.., ')'])
        {
            int opening = lastSegment.LastIndexOf('(');
            if (opening >= 0)
            {
                lastSegment = lastSegment[(opening + 1)..^1].Trim();
            }
        }
        string[] components = lastSegment.Split('.');
        // Each component must be 1 to 6 ASCII digits, so "1.2.3.4.5" (five components) and "1..2"
        // (an empty component) both give null.
        return components.Length is >= 2 and <= 4 && components.All(p => p.Length is > 0 and <= 6 && p.All(char.IsAsciiDigit))
            ? lastSegment
            : null;
    }

    /// <summary>
    /// German message for known WUA HRESULTs; fallback with raw hex.
    /// </summary>
    public static string Describe(int hresult)
    {
        // Reinterprets the bits of the int so that negative HRESULTs compare equal to the unsigned
        // hex constants in the switch.
        uint code = unchecked((uint)hresult);
        return code switch
        {
            0x80070422 => "Der Windows-Update-Dienst ist deaktiviert. Treiber über Windows Update können nicht gesucht werden.",
            0x8024001E => "Windows Update wird gerade beendet oder neu gestartet. Versuche es später erneut.",
            0x80240016 or 0x8024A000 => "Windows Update ist gerade beschäftigt (z. B. mit einer Installation). Versuche es später erneut.",
            0x80072EE2 or 0x80072EE6 or 0x80072EE7
                or 0x80072EFD or 0x80072EFE or 0x80072F8F
                or 0x80244017 or 0x8024401B or 0x80244022
                or 0x8024402C or 0x8024402F =>
                "Windows Update ist nicht erreichbar. Häufige Ursache: keine Internetverbindung.",
            _ => string.Create(CultureInfo.InvariantCulture, $"Windows Update meldet den Fehler 0x{code:X8}. Details stehen im Protokoll.")
        };
    }
}
