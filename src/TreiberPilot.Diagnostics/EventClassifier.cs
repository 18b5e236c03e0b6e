/*
 * Maps raw Windows event records to German-language diagnostic results, or to null when a record
 * is not of interest. Classify routes first by log name: the Kernel-PnP configuration channel goes
 * to ClassifyKernelPnp, and the user-mode driver framework channel is judged by level alone. It
 * then routes by provider and event id, and finally falls back to set-based storage and graphics
 * provider checks. Bug check data comes either from named event properties or from a hex text
 * pattern. Every property read goes through Get and Trim, which strip control characters and cap
 * the length.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Setzt Windows-Ereignisse in verständliche, sichere Diagnoseergebnisse um.
/// Adapter kennen die Zusammensetzung der kleinen typisierten Datensätze, beurteilen sie aber nicht.
/// </summary>
public static partial class EventClassifier
{
    public const string SystemLog = "System";
    /// <summary>
    /// Classify compares these log names case-insensitively, but ShortLog matches them exactly, so
    /// a differently cased log name keeps its full form in the source text.
    /// </summary>
    public const string KernelPnpLog = "Microsoft-Windows-Kernel-PnP/Configuration";
    public const string DriverFrameworksLog = "Microsoft-Windows-DriverFrameworks-UserMode/Operational";

    /// <summary>
    /// Returns null for any record that no branch claims. Order matters: both log-name checks
    /// return before the provider switch, so a Kernel-PnP configuration record is never matched by
    /// provider. A switch case whose when-guard fails falls through to the storage and graphics
    /// checks below.
    /// </summary>
    public static DiagnosticEvent? Classify(RawEventRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Builds the display source: log "Microsoft-Windows-Kernel-PnP/Configuration", provider
        // "Microsoft-Windows-Kernel-PnP" and id 400 give "Kernel-PnP ·
        // Microsoft-Windows-Kernel-PnP · Ereignis 400". The id is formatted invariantly, so no
        // culture-specific digits or separators appear.
        var source = $"{ShortLog(record.LogName)} · {record.ProviderName} · Ereignis {record.EventId.ToString(CultureInfo.InvariantCulture)}";
        // The message is cleaned and capped at 600 characters, and a blank message becomes null.
        var message = Trim(record.Message);

        if (string.Equals(record.LogName, KernelPnpLog, StringComparison.OrdinalIgnoreCase))
            return ClassifyKernelPnp(record, source, message);

        if (string.Equals(record.LogName, DriverFrameworksLog, StringComparison.OrdinalIgnoreCase))
        {
            // Only levels 1 and 2 (critical and error in the Windows level scheme) produce a
            // result here; every other level returns null and never reaches the provider checks.
            // The device falls back from InstanceId to DeviceInstanceId, and the driver from
            // DriverName to ServiceName.
            return record.Level is 1 or 2
                ? new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DriverFrameworkError, DiagnosticSeverity.Notice,
                    "Problem bei einem Benutzermodustreiber",
                    "Das Treiber-Framework für Benutzermodustreiber (UMDF) hat einen Fehler gemeldet. Betroffen sind z. B. Sensoren, Drucker oder tragbare Geräte.",
                    source, Get(record, "InstanceId", "DeviceInstanceId"), Get(record, "DriverName", "ServiceName"), null, null, message)
                : null;
        }

        switch (record.ProviderName)
        {
            case "EventLog" when record.EventId == 6008:
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.UnexpectedShutdown, DiagnosticSeverity.Warning,
                    "Unerwartetes Herunterfahren",
                    "Windows meldet, dass das System zuvor unerwartet heruntergefahren wurde.",
                    source, null, null, null, null, message);

            case "Microsoft-Windows-Kernel-Power" when record.EventId == 41:
            {
                // A missing, zero or wider-than-32-bit BugcheckCode yields null, and the
                // explanation then keeps only the generic list of causes.
                var bugCheck = ParseKernelPowerBugCheck(record);
                var explanation = "Windows wurde neu gestartet, ohne vorher ordnungsgemäß herunterzufahren. Mögliche Gründe sind ein Absturz (Bluescreen), ein Stromausfall, das Ausschalten per Netzschalter oder ein Hardwareproblem.";
                if (bugCheck is not null)
                    explanation += $" Laut Ereignis lag ein Bluescreen mit dem Code {bugCheck.CodeText} vor.";
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.UnexpectedShutdown, DiagnosticSeverity.Critical,
                    "Unerwarteter Neustart", explanation,
                    source, null, null, null, bugCheck, message);
            }

            // The when-guard covers both provider names, so either provider with an id other than
            // 1001 falls through to the checks after the switch.
            case "Microsoft-Windows-WER-SystemErrorReporting" or "BugCheck" when record.EventId == 1001:
            {
                // All property values and the message are joined with spaces, so the
                // code-and-parameters pattern is found wherever the event placed it. A null
                // message adds an empty string.
                var bugCheck = ParseBugCheckText(string.Join(" ", record.Properties.Values.Append(record.Message ?? "")));
                // The first property value that ends in .dmp after trimming is taken as the dump
                // path, and only its file name is kept.
                var dump = record.Properties.Values.Select(v => v.Trim()).FirstOrDefault(v =>
                    v.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase));
                var explanation = bugCheck is null
                    ? "Windows ist mit einem Bluescreen abgestürzt. Der Code konnte nicht gelesen werden."
                    : $"Windows ist mit dem Code {bugCheck.CodeText} abgestürzt. {BugCheckCatalog.Explain(bugCheck.Code)}";
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.BugCheck, DiagnosticSeverity.Critical,
                    "Bluescreen", explanation,
                    source, null, dump is null ? null : Path.GetFileName(dump), null, bugCheck, message);
            }

            case "Service Control Manager":
                // 7026 reports the driver from param1, falling back to the key "0" when param1 is
                // missing or blank.
                if (record.EventId == 7026)
                    return new DiagnosticEvent(
                        record.Time, DiagnosticEventKind.DriverError, DiagnosticSeverity.Notice,
                        "Treiber beim Start nicht geladen",
                        "Mindestens ein Treiber, der beim Systemstart geladen werden sollte, konnte nicht geladen werden.",
                        source, null, Get(record, "param1", "0"), null, null, message);
                // For 7009 and 7011 the name comes from param2 or key "1"; for 7000 and 7001 it
                // comes from param1 or key "0". Any other id breaks out of the switch and, since
                // this provider is in neither set below, ends as null.
                if (record.EventId is 7000 or 7001 or 7009 or 7011)
                    return new DiagnosticEvent(
                        record.Time, DiagnosticEventKind.ServiceError, DiagnosticSeverity.Info,
                        "Dienst startete nicht",
                        "Ein Dienst konnte nicht gestartet werden. Das ist meist kein Treiberproblem – manche Dienste werden nur zeitweise oder für bestimmte Geräte benötigt.",
                        source, null, record.EventId is 7009 or 7011 ? Get(record, "param2", "1") : Get(record, "param1", "0"), null, null, message);
                break;

            case "Microsoft-Windows-Kernel-PnP" when record.EventId == 219:
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DriverError, DiagnosticSeverity.Notice,
                    "Treiber für ein Gerät nicht geladen",
                    "Windows konnte einen Treiber für ein Gerät nicht laden. Oft wird das Gerät später trotzdem gestartet; tritt es häufig auf, lohnt ein Blick auf das Gerät.",
                    source, Get(record, "DriverName"), Get(record, "FailureName"), null, null, message);

            case "Display" when record.EventId == 4101:
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DisplayTimeout, DiagnosticSeverity.Notice,
                    "Grafiktreiber reagierte nicht mehr",
                    "Der Grafiktreiber reagierte nicht mehr und wurde von Windows wiederhergestellt (der Bildschirm wird dabei kurz schwarz).",
                    source, null, Get(record, "param1", "0"), null, null, message);

            case "Microsoft-Windows-WHEA-Logger":
            {
                // Ids 18 and 20, or any level-1 record, count as fatal; the flag is used only once
                // the id filter below has passed.
                var fatal = record.EventId is 18 or 20 || record.Level == 1;
                // Ids outside the seven listed return null directly instead of falling through to
                // the generic checks.
                if (record.EventId is not (1 or 17 or 18 or 19 or 20 or 46 or 47))
                    return null;
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.HardwareError, fatal ? DiagnosticSeverity.Critical : DiagnosticSeverity.Notice,
                    fatal ? "Schwerer Hardwarefehler" : "Behobener Hardwarefehler",
                    fatal
                        ? "Die Hardware hat einen schweren Fehler gemeldet (Windows-Hardwarefehlerarchitektur, WHEA). Betroffen sein können Prozessor, Arbeitsspeicher, Mainboard oder PCIe-Geräte."
                        : "Die Hardware hat einen Fehler gemeldet, der automatisch behoben wurde. Häufen sich diese Meldungen, kann ein Hardwareproblem vorliegen.",
                    source, null, null, null, null, message);
            }

            case "Microsoft-Windows-UserPnp" when record.EventId == 20001:
            {
                // InstallStatus 0 ist „herkömmlicher Erfolg“ – das davon abzugrenzen bewahrt vor
                // der Meldung „Treiberinstallation fehlgeschlagen“ bei jeder normalen Installation.
                var status = Get(record, "InstallStatus", "Status");
                // A missing status counts as success, and a present status that does not parse as
                // a number counts as failure. So "0" and "0x0" are success, while "0x1" or "abc"
                // are failure.
                var failed = status is not null && !IsZeroStatus(status);
                var driver = Get(record, "DriverName");
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DriverInstalled,
                    failed ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info,
                    failed ? "Treiberinstallation fehlgeschlagen" : "Treiber installiert",
                    failed
                        ? $"Windows meldet, dass die Installation eines Treibers mit dem Status {status} nicht abgeschlossen wurde."
                        : "Windows hat einen Treiber für ein Gerät installiert.",
                    source, Get(record, "DeviceInstanceID", "DeviceInstanceId"), driver,
                    Get(record, "DriverVersion"), null, message);
            }
        }

        // Storage providers other than disk and NTFS count on any warning or error. For
        // "disk", "Ntfs" and "Microsoft-Windows-Ntfs", only the listed event ids count. Level 3 is
        // reported as a notice and levels 1–2 as a warning.
        var storageFault = StorageProviders.Contains(record.ProviderName)
                           && record.Level is 1 or 2 or 3
                           && (record.ProviderName is not ("disk" or "Ntfs" or "Microsoft-Windows-Ntfs")
                               || record.EventId is 7 or 11 or 15 or 51 or 52 or 55 or 98 or 130 or 140 or 153 or 154);
        if (storageFault)
        {
            return new DiagnosticEvent(
                record.Time, DiagnosticEventKind.DiskError,
                record.Level <= 2 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Notice,
                "Datenträger- oder Dateisystemfehler",
                "Windows hat einen Fehler beim Zugriff auf einen Datenträger oder im Dateisystem protokolliert. Sichere wichtige Daten, wenn sich solche Meldungen häufen.",
                source, null, record.ProviderName, null, null, message);
        }

        // Graphics providers count only at levels 1 and 2, so their warnings return null. The
        // matched provider name goes where other branches put the driver name.
        if (GraphicsProviders.Contains(record.ProviderName) && record.Level is 1 or 2)
        {
            return new DiagnosticEvent(
                record.Time, DiagnosticEventKind.DisplayTimeout, DiagnosticSeverity.Notice,
                "Fehler des Grafiktreibers", "Der Grafiktreiber hat einen Fehler gemeldet.",
                source, null, record.ProviderName, null, null, message);
        }

        return null;
    }

    /// <summary>Geräte-/Treiberereignisse aus dem Kernel-PnP-Kanal.</summary>
    private static DiagnosticEvent? ClassifyKernelPnp(RawEventRecord record, string source, string? message)
    {
        // Every case reads the same DeviceInstanceId property, and ids other than 400, 411 and 430
        // return null.
        var instanceId = Get(record, "DeviceInstanceId");
        switch (record.EventId)
        {
            case 400: // Geräteinstallation abgeschlossen
            {
                var driverName = Get(record, "DriverName");
                var driverVersion = Get(record, "DriverVersion");
                var provider = Get(record, "DriverProvider");
                // DriverInbox and DeviceUpdated count as true only for the text "true" in any
                // case, so an absent property reads as false.
                var inbox = string.Equals(Get(record, "DriverInbox"), "true", StringComparison.OrdinalIgnoreCase);
                var updated = string.Equals(Get(record, "DeviceUpdated"), "true", StringComparison.OrdinalIgnoreCase);
                // Optional parts are appended only when present. Name "x.inf", version "1.2", no
                // provider and inbox true give "Windows hat dem Gerät den Treiber x.inf Version
                // 1.2 zugeordnet (in Windows enthalten)."
                var explanation = driverName is null
                    ? "Windows hat ein Gerät konfiguriert."
                    : $"Windows hat dem Gerät den Treiber {driverName}"
                      + (driverVersion is null ? "" : $" Version {driverVersion}")
                      + (provider is null ? "" : $" von {provider}") + " zugeordnet"
                      + (inbox ? " (in Windows enthalten)" : "") + ".";
                // Routine is set only for an inbox driver on a device that was not updated.
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DriverInstalled, DiagnosticSeverity.Info,
                    "Treiber zugeordnet", explanation, source, instanceId, driverName, driverVersion, null,
                    message, Routine: inbox && !updated);
            }

            case 411: // Gerät mit Startproblem
            {
                var problem = TryParseInt(Get(record, "Problem"));
                // A problem value of 0, a missing value, or one that does not parse or exceeds
                // int.MaxValue gets the generic text. A hex value such as "0x1C" is read as 28.
                var explanation = problem is > 0
                    ? $"Windows meldet: {DeviceProblemCodes.Describe(problem.Value)}"
                    : "Das Gerät konnte nicht gestartet werden.";
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DeviceProblem, DiagnosticSeverity.Notice,
                    "Gerät mit Startproblem", explanation, source, instanceId, Get(record, "DriverName"), null, null, message);
            }

            case 430: // Gerät braucht weitere Installation (Gerätestart)
                return new DiagnosticEvent(
                    record.Time, DiagnosticEventKind.DeviceProblem, DiagnosticSeverity.Notice,
                    "Gerät braucht weitere Installation",
                    "Windows meldet, dass für das Gerät noch eine weitere Installation nötig ist.",
                    source, instanceId, null, null, null, message);
        }

        return null;
    }

    /// <summary>BugCheck-Nutzdaten aus dem strukturierten Ereignis 41.</summary>
    internal static BugCheckData? ParseKernelPowerBugCheck(RawEventRecord record)
    {
        // The code must parse as decimal or 0x-prefixed hex, be nonzero and fit in 32 bits: "0x1"
        // passes, while "0" or "0x100000000" yields null.
        if (!TryParseUnsigned(Get(record, "BugcheckCode"), out var code) || code is 0 or > 0xFFFF_FFFF)
            return null;
        var parameters = new ulong[4];
        // A parameter that is missing or unparseable stays 0, because TryParseUnsigned clears its
        // out value before returning false.
        for (var i = 0; i < 4; i++)
            TryParseUnsigned(Get(record, "BugcheckParameter" + (i + 1).ToString(CultureInfo.InvariantCulture)), out parameters[i]);
        return new BugCheckData((uint)code, parameters);
    }

    /// <summary>BugCheck-Nutzdaten aus dem Ereignis 1001 („0x… (0x…, 0x…, 0x…, 0x…)“).</summary>
    public static BugCheckData? ParseBugCheckText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // The pattern needs a 0x code of one to eight hex digits, followed by exactly four 0x
        // values in parentheses. "0x1 (0x2, 0x3, 0x4, 0x5)" gives code 1 and parameters 2, 3, 4,
        // 5. Only the first match in the text is used.
        var match = BugCheckTextPattern().Match(text);
        // Eight hex digits always fit a uint, so in practice the only rejection here is a zero
        // code.
        if (!match.Success || !uint.TryParse(match.Groups[1].Value, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var code) || code == 0)
            return null;
        var parameters = new ulong[4];
        for (var i = 0; i < 4; i++)
            ulong.TryParse(match.Groups[i + 2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parameters[i]);
        return new BugCheckData(code, parameters);
    }

    // --- hilfsmethoden --------------------------------------------------------------

    private static readonly HashSet<string> StorageProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "disk", "Ntfs", "Microsoft-Windows-Ntfs", "volmgr", "stornvme", "storahci", "iaStorA", "iaStorAC",
        "iaStorAVC", "nvme", "atapi"
    };

    /// <summary>
    /// Both provider sets compare ignoring case, so "NTFS" is a member just like "Ntfs".
    /// </summary>
    private static readonly HashSet<string> GraphicsProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "nvlddmkm", "amdkmdag", "amdkmdap", "igfx", "igfxn", "dxgkrnl", "Microsoft-Windows-DxgKrnl"
    };

    /// <summary>
    /// Accepts decimal, or hexadecimal with a 0x prefix, after trimming: " 0x1A " and "26" both
    /// give 26, but "1A" without the prefix fails. result is 0 whenever false is returned,
    /// including for null.
    /// </summary>
    private static bool TryParseUnsigned(string? value, out ulong result)
    {
        result = 0;
        if (value is null) return false;
        value = value.Trim();
        return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result)
            : ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Values above int.MaxValue, such as 0x80000000, return null instead of wrapping to a negative
    /// number.
    /// </summary>
    private static int? TryParseInt(string? value) =>
        TryParseUnsigned(value, out var n) && n <= int.MaxValue ? (int)n : null;

    private static bool IsZeroStatus(string status) =>
        TryParseUnsigned(status, out var code) && code == 0;

    /// <summary>
    /// Keys are tried in the given order and the first non-blank value wins, cleaned and capped at
    /// 200 characters. If every key is absent or blank, the result is null.
    /// </summary>
    private static string? Get(RawEventRecord record, params string[] names)
    {
        foreach (var name in names)
            if (record.Properties.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return Trim(value, 200);
        return null;
    }

    /// <summary>
    /// Logs without their own short form, including the System log, are shown under their full
    /// name.
    /// </summary>
    private static string ShortLog(string log) => log switch
    {
        KernelPnpLog => "Kernel-PnP",
        DriverFrameworksLog => "DriverFrameworks",
        _ => log
    };

    private static string? Trim(string? text, int max = 600)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Drops every control character except line feeds, so tabs vanish ("a\tb" becomes "ab")
        // and CRLF breaks become plain LF. Surrounding whitespace is then trimmed.
        text = new string(text.Where(c => !char.IsControl(c) || c == '\n').ToArray()).Trim();
        // Text longer than max is cut to max characters plus " …". A 250-character property read
        // through Get comes back as 200 characters plus the marker.
        return text.Length <= max ? text : text[..max] + " …";
    }

    [GeneratedRegex(@"0x([0-9a-fA-F]{1,8})\s*\(\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*\)")]
    private static partial Regex BugCheckTextPattern();
}
