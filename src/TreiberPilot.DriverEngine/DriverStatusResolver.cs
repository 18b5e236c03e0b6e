using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;

namespace TreiberPilot.DriverEngine;

/// <summary>
/// Bewertet ein Gerät anhand des installierten Treibers und der bekannten Treiberkandidaten.
/// Bewusst eine reine Funktion der gelesenen Daten – sie verändert keinen Zustand und
/// entscheidet nicht über mehr Informationen als vorhanden.
/// </summary>
public static class DriverStatusResolver
{
    public const string OnlineDisabledHint =
        "Online-Quellen (Windows Update, Hersteller) sind ausgeschaltet – " +
        "du kannst sie auf der Seite „Treiberscan“ einschalten.";

    public const string OnlineFailedHint =
        "Die Online-Quellen konnten bei diesem Scan nicht abgefragt werden.";

    public static ScanFinding Resolve(
        HardwareDevice device,
        InstalledDriver? installed,
        IReadOnlyList<DriverCandidate> candidates,
        string? sourceProblem,
        ScanContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(candidates);
        // Without a context, only local sources are assumed, so the hint shown is the one about
        // online sources being switched off.
        context ??= ScanContext.LocalOnly;

        // The first candidate flagged as installed stands in for the installed driver. It supplies
        // the vendor, original INF name and Windows rank when the InstalledDriver lacks them.
        var installedCandidate = candidates.FirstOrDefault(c => c.IsInstalled);
        // Holds only strictly newer versions, in the callers' order, so each FirstOrDefault below
        // takes the earliest fitting one. IsNewer is false when either version is unreadable, so
        // an unreadable installed version leaves this empty.
        var sameFamily = installed is null
            ? new List<DriverCandidate>()
            : candidates.Where(c => !c.IsInstalled
                && IsSameFamily(installed, installedCandidate, c)
                && DriverVersionComparer.IsNewer(c.Version, installed.Version)).ToList();

        // 1) Fehlender Treiber: Windows meldet einen Problemcode, es ist aber kein Treiber installiert.
        if (device.Status == DeviceStatus.DriverMissing)
        {
            // With no driver installed there is no family to match, so any compatible candidate
            // that is not installed may be suggested.
            var suggestion = candidates.FirstOrDefault(c => !c.IsInstalled && c.IsCompatible);
            var text = "Windows meldet, dass für dieses Gerät kein Treiber installiert ist" + Code(device) + ". ";
            text += suggestion is not null
                ? (suggestion.IsLocal
                    ? $"Auf diesem PC liegt ein passender Treiber bereit: {Describe(suggestion)}."
                    : $"Bei {suggestion.Source} ist ein passender Treiber verfügbar: {Describe(suggestion)}.")
                : sourceProblem is not null
                    ? "Passende Treiber konnten nicht ermittelt werden."
                    : context.OnlineSearched
                        ? "Weder auf diesem PC noch in den Online-Quellen ist ein passender Treiber bekannt."
                        : $"Auf diesem PC ist kein passender Treiber vorhanden. {context.Hint}";
            return new ScanFinding(device, installed, DriverStatus.Missing, text, suggestion);
        }

        // 2) Gerätefehler: der Treiber selbst ist kaputt, konfiguriert oder nicht ladbar.
        if (device.Status == DeviceStatus.Error)
        {
            var suggestion = sameFamily.FirstOrDefault(c => c.IsCompatible);
            var text = "Windows meldet einen Geräte- oder Treiberfehler" + Code(device) + ".";
            if (suggestion is not null)
            {
                text += suggestion.IsLocal
                    ? $" Auf diesem PC liegt eine neuere Version desselben Treibers vor: {Describe(suggestion)}."
                    : $" Bei {suggestion.Source} gibt es eine neuere Version desselben Treibers: {Describe(suggestion)}.";
            }
            return new ScanFinding(device, installed, DriverStatus.Error, text, suggestion);
        }

        // 3) Kein Problemcode, aber auch kein Treiber: Bus, Empfänger oder Untergerät.
        if (installed is null)
        {
            var funktioniert = device.Status == DeviceStatus.Working;
            return new ScanFinding(
                device,
                null,
                DriverStatus.Unknown,
                funktioniert
                    ? "Das Gerät funktioniert laut Windows, Windows nennt dafür aber keinen eigenen Treiber " +
                      "(häufig bei Empfängern, Bluetooth-Diensten oder Untergeräten). Eine Bewertung ist nicht möglich."
                    : "Windows meldet für dieses Gerät keinen Treiber. Eine zuverlässige Zuordnung ist nicht möglich.");
        }

        // 4) Quellendaten nicht vollständig: dann wird ein „alles aktuell“ bewusst verweigert.
        if (sourceProblem is not null)
        {
            return new ScanFinding(
                device,
                installed,
                DriverStatus.Unknown,
                "Passende Treiber konnten nicht ermittelt werden: " + sourceProblem);
        }

        // 5) Gesundes Gerät, installierte Version unlesbar – Vergleich nicht möglich.
        if (!DriverVersionComparer.TryParse(installed.Version, out _))
        {
            // A missing version and an unreadable one get different texts.
            return new ScanFinding(
                device,
                installed,
                DriverStatus.Unknown,
                installed.Version is null
                    ? "Windows nennt keine Version des installierten Treibers; ein Vergleich ist nicht möglich."
                    : $"Die installierte Version „{installed.Version}“ lässt sich nicht zuverlässig vergleichen.");
        }

        // 6) Neuere, kompatible Version derselben Treiberfamilie verfügbar.
        var best = sameFamily.FirstOrDefault(c => c.IsCompatible);
        // A compatible newer version wins over any unknown or incompatible ones. Unknown in turn
        // wins over incompatible, so a possible update is reviewed before being ruled out.
        if (best is not null)
        {
            return ResolveNewerVersion(device, installed, installedCandidate, best, candidates);
        }

        // 7) Neuere Versionen derselben Familie, deren Kompatibilität offen oder widerlegt ist.
        var unknown = sameFamily.FirstOrDefault(c => c.Compatibility == CompatibilityStatus.Unverified);
        if (unknown is not null)
        {
            return new ScanFinding(
                device,
                installed,
                DriverStatus.VerificationRequired,
                $"Neuere Version {VersionText(unknown)} ({unknown.Source}) gefunden, " +
                $"die Kompatibilität ist aber nicht belegt: {unknown.CompatibilityReason}",
                unknown);
        }

        var incompatible = sameFamily.FirstOrDefault(c => c.Compatibility == CompatibilityStatus.Incompatible);
        if (incompatible is not null)
        {
            return new ScanFinding(
                device,
                installed,
                DriverStatus.Incompatible,
                $"Neuere Version {VersionText(incompatible)} ({incompatible.Source}) gefunden, " +
                $"sie passt aber nicht: {incompatible.CompatibilityReason} Der installierte Treiber bleibt die richtige Wahl.",
                incompatible);
        }

        return new ScanFinding(
            device,
            installed,
            DriverStatus.Current,
            context.OnlineSearched
                ? "Kein neuerer passender Treiber bekannt – weder auf diesem PC noch in den abgefragten Online-Quellen."
                : $"Kein neuerer passender Treiber auf diesem PC bekannt. {context.Hint}");
    }

    /// <summary>
    /// Neuere Version derselben Treiberfamilie verfügbar. Fehlt die Signaturangabe, ist das
    /// Datum älter als das des installierten Treibers oder passt sie laut Windows weniger
    /// genau zum Gerät, wird das als Prüffall angezeigt.
    /// </summary>
    private static ScanFinding ResolveNewerVersion(HardwareDevice device, InstalledDriver installed,
        DriverCandidate? installedCandidate, DriverCandidate best, IReadOnlyList<DriverCandidate> candidates)
    {
        // Either a signer name or a Signed status is enough. Only a candidate lacking both is
        // held for review.
        if (best.SignerName is null && best.SignatureStatus != SignatureStatus.Signed)
        {
            return new ScanFinding(
                device,
                installed,
                DriverStatus.VerificationRequired,
                $"Neuere Version {VersionText(best)} vorhanden ({best.Source}), aber ohne Signaturangabe. " +
                "Prüfung erforderlich – eine Installation bleibt gesperrt.",
                best);
        }

        // Das Datum muss zur Versionsfolge passen. Bei einer höheren Versionsnummer mit älterem
        // Freigabedatum bevorzugt Windows den installierten Treiber, der Umstieg wird zum Prüffall.
        if (best.DriverDate is { } bestDate && installed.DriverDate is { } installedDate && bestDate < installedDate)
        {
            // Runs only when both dates are known. A missing date on either side skips this check.
            return new ScanFinding(
                device,
                installed,
                DriverStatus.VerificationRequired,
                $"Version {VersionText(best)} ({best.Source}) ist höher, trägt aber ein älteres Datum " +
                $"({bestDate.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}) als der installierte Treiber. " +
                "Windows bevorzugt deshalb bewusst den installierten Treiber. Prüfung erforderlich.",
                best);
        }

        // Ein höherer Rang bedeutet, dass die gefundene Version laut Windows weniger genau
        // zum Gerät passt als der installierte Treiber.
        if (installedCandidate?.WindowsRank is { } installedRank && best.WindowsRank is { } bestRank && bestRank > installedRank)
        {
            // A lower rank is a closer match. The check is skipped when either rank is missing.
            return new ScanFinding(
                device,
                installed,
                DriverStatus.VerificationRequired,
                $"Neuere Version {VersionText(best)} vorhanden, sie passt laut Windows aber weniger genau " +
                "zum Gerät als der installierte Treiber. Prüfung erforderlich.",
                best);
        }

        return new ScanFinding(
            device,
            installed,
            DriverStatus.UpdateAvailable,
            $"Neuere Version desselben Treibers verfügbar: {Describe(best)} (installiert: {installed.Version}). {best.CompatibilityReason}",
            best);
    }

    /// <summary>Zwei Treiber derselben Familie: gleicher Hersteller und dieselbe Treiber-Datei.</summary>
    public static bool IsSameFamily(InstalledDriver installed, DriverCandidate? installedCandidate, DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(candidate);

        // The installed driver's provider takes precedence. A blank vendor means no candidate is
        // ever the same family.
        var vendor = installed.Provider ?? installedCandidate?.Manufacturer;
        if (string.IsNullOrWhiteSpace(vendor)
            || !string.Equals(vendor.Trim(), candidate.Manufacturer.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The source text is compared ordinally and must match exactly. Outside the driver store,
        // family means same vendor plus a match on a hardware or compatible ID.
        if (candidate.Source != DriverCandidate.LocalDriverStoreSource)
            return candidate.MatchLevel >= IdMatchLevel.CompatibleId;

        // Store candidates belong to the family by the same published INF name or the same
        // original INF name.
        return Same(candidate.PublishedName, installed.InfName)
            || Same(candidate.OriginalInfName, installed.OriginalInfName ?? installedCandidate?.OriginalInfName);
    }

    /// <summary>Kurzbeschreibung eines Kandidaten für Texte und Protokolle.</summary>
    public static string Describe(DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        var details = new List<string> { $"Version {VersionText(candidate)}" };
        if (candidate.DriverDate is { } date) details.Add("vom " + date.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
        if (!string.IsNullOrWhiteSpace(candidate.Manufacturer)) details.Add("von " + candidate.Manufacturer);

        var origin = candidate.OriginalInfName ?? candidate.PublishedName;
        var source = origin is null ? candidate.Source : $"{candidate.Source}, {origin}";
        var text = string.Join(" ", details);
        // With no INF name, the source can equal the manufacturer. The bracket is then dropped,
        // e.g. "Version 2.1 von Acme" rather than a repeated "(Acme)".
        return string.Equals(source, candidate.Manufacturer, StringComparison.OrdinalIgnoreCase)
            ? text
            : $"{text} ({source})";
    }

    public static string VersionText(DriverCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Hersteller-Version und Treiberversion können auseinanderlaufen. Ist die
        // Hersteller-Version bekannt und verschieden, wird sie zuerst genannt.
        var vendor = candidate.VendorVersion;
        if (vendor is not null && candidate.Version.Length > 0 && !string.Equals(vendor, candidate.Version, StringComparison.Ordinal))
            return $"{vendor} ({candidate.Version})";

        // Example: vendor "31.0" with driver "31.0.101.5522" gives "31.0 (31.0.101.5522)". With an
        // empty driver version, the vendor version is used, then "unbekannt".
        return candidate.Version.Length > 0 ? candidate.Version : candidate.VendorVersion ?? "unbekannt";
    }

    /// <summary>
    /// Carries its own leading space, e.g. " (Code 28)", or nothing when no code is set.
    /// </summary>
    private static string Code(HardwareDevice device) => device.ErrorCode is { } code ? $" (Code {code})" : "";

    /// <summary>
    /// Two missing names never count as equal.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
