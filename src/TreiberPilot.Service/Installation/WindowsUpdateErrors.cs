/*
 * Maps a Windows Update HRESULT to a German message for the user. A fixed set of codes gets its
 * own text, and any other code is reported with its hex value.
 */
using System.Globalization;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Übersetzt die bekannten Windows-Update-Fehlercodes (HRESULT) in deutsche Hinweise. Die Menge ist klein
/// gehalten - unbekannte Codes gehen samt ihrem Wert an die Oberfläche.
/// </summary>
public static class WindowsUpdateErrors
{
    /// <summary>
    /// The int is reinterpreted unchecked as uint, so codes with the high bit set, which are
    /// negative as int, still match the hex literals. The fallback formats with the invariant
    /// culture as eight uppercase hex digits, so 255 gives 0x000000FF.
    /// </summary>
    public static string Describe(int hresult) => unchecked((uint)hresult) switch
    {
        0x80070005 => "Windows Update wurde der Zugriff verweigert.",
        0x80070422 => "Der Windows-Update-Dienst ist deaktiviert.",
        0x80072EE2 or 0x80072EE6 or 0x80072EE7 or 0x80072EFD or 0x80072EFE or 0x80072F8F
            or 0x80244017 or 0x8024401B or 0x80244022 or 0x8024402C
            or 0x8024402F => "Windows Update ist nicht erreichbar. Häufige Ursache: keine Internetverbindung.",
        0x8024001E => "Windows Update wird gerade beendet oder neu gestartet. Versuche es später erneut.",
        0x80240016 or 0x8024A000 => "Windows Update ist gerade beschäftigt (z. B. mit einer anderen Installation). Versuche es später erneut.",
        0x80240022 => "Windows Update konnte den Treiber nicht installieren.",
        0x8024000B => "Der Vorgang wurde von Windows Update abgebrochen.",
        0x80246007 => "Das Update wurde nicht heruntergeladen.",
        0x800F0203 or 0x800F0247 => "Windows hat den Treiber für dieses Gerät abgelehnt.",
        var code => string.Create(
            CultureInfo.InvariantCulture,
            $"Windows Update meldet den Fehler 0x{code:X8}."),
    };
}
