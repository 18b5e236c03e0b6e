/*
 * Turns an already collected device list into sorted findings, each with a display name, an
 * optional error code, an explanation, a recommendation and a severity. Analyze filters the
 * devices. For each one that passes, it calls DeviceProblemCodes.Explain and the two internal
 * helpers with the device's status and raw error code. Both helpers decide first by the code and
 * fall back to the status. The result is a new list ordered by severity, then by name.
 */
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Erzeugt die <see cref="DeviceErrorFinding"/>-Meldungen aus einer Geräteliste.
/// Es wird nur bewertet, was bereits vorliegt – weitere Windows-Abfragen oder
/// Änderungen finden hier nicht statt.
/// </summary>
public sealed class DeviceErrorAnalyzer : IDeviceErrorAnalyzer
{
    /// <inheritdoc />
    public IReadOnlyList<DeviceErrorFinding> Analyze(IReadOnlyList<HardwareDevice> devices)
    {
        // A null list throws at once, and an empty list yields an empty result.
        ArgumentNullException.ThrowIfNull(devices);

        // A device must be present and must also show at least one of three signs: the problem
        // flag, the Disabled status, or a positive error code other than 45. A device whose only
        // sign is code 45 is left out, while one with code 45 and the problem flag is still
        // reported. The finding stores null instead of a zero or negative code, but Explain,
        // Recommend and SeverityOf receive the raw value.
        return devices
            .Where(d => d.IsPresent && (d.HasProblem || d.Status == DeviceStatus.Disabled
                                        || d.ErrorCode is > 0 and not 45))
            .Select(d => new DeviceErrorFinding(
                d.DeviceInstanceId,
                string.IsNullOrWhiteSpace(d.DeviceName) ? d.DeviceInstanceId : d.DeviceName,
                d.DeviceClass,
                d.Status,
                d.ErrorCode is > 0 ? d.ErrorCode : null,
                DeviceProblemCodes.Explain(d.Status, d.ErrorCode),
                Recommend(d.Status, d.ErrorCode),
                SeverityOf(d.Status, d.ErrorCode)))
            // Kritische Befunde zuerst, dann alphabetisch nach Gerätename.
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Einstufung eines Befunds: Fehlermeldungen stehen generell auf <c>Warning</c>,
    /// werden aber bei bekannt harmlosen oder überwiegend durch Windows selbst behebbaren
    /// Codes gedämpft.
    /// </summary>
    internal static DiagnosticSeverity SeverityOf(DeviceStatus status, int? code)
    {
        // A positive code decides on its own and the status is ignored. A null, zero or negative
        // code leaves the decision to the status. For example, status Error with no code gives
        // Warning, while status Error with the NeedsRestart code gives Notice.
        if (code is > 0)
        {
            // Only the listed codes are lowered. Every other positive code, including one no table
            // knows, becomes a Warning.
            return code.Value switch
            {
                // Deaktiviert ist kein Fehler, sondern gewollt.
                SetupApiErrorCodes.Disabled => DiagnosticSeverity.Info,
                SetupApiErrorCodes.NeedsRestart or 21 or 47 => DiagnosticSeverity.Notice,
                _ => DiagnosticSeverity.Warning,
            };
        }

        // Deaktiviert ist kein Fehler, sondern gewollt; fehlende oder fehlerhaft installierte
        // Treiber sind Warnungen, alles andere nur ein Hinweis.
        return status switch
        {
            DeviceStatus.Disabled => DiagnosticSeverity.Info,
            DeviceStatus.Error or DeviceStatus.DriverMissing => DiagnosticSeverity.Warning,
            _ => DiagnosticSeverity.Notice,
        };
    }

    /// <summary>
    /// Lesbare Handlungsempfehlung zu einem Befund – verständlich, ohne technische
    /// Fachbegriffe voraussetzen zu müssen.
    /// </summary>
    internal static string Recommend(DeviceStatus status, int? code)
    {
        // Any non-null code enters the switch, including zero or negative ones. A code that
        // matches no case falls through to the status text below, as does a null code.
        if (code is int c)
        {
            switch (c)
            {
                // Same text as the DriverMissing status fallback below; keep both in step.
                case SetupApiErrorCodes.NoDriverInstalled:
                case SetupApiErrorCodes.NeedsReinstall:
                case SetupApiErrorCodes.NotConfigured:
                    return "Starte einen Treiber-Scan: TreiberPilot sucht über Windows Update und beim Hersteller nach einem passenden Treiber.";

                case SetupApiErrorCodes.OutOfMemory:
                    return "Schließe nicht benötigte Programme und starte den PC neu. "
                        + "Bleibt der Fehler, installiere den Treiber neu (Treiber-Scan).";

                case SetupApiErrorCodes.CannotStart:
                case SetupApiErrorCodes.NotWorkingProperly:
                case SetupApiErrorCodes.DriverLoadFailed:
                case SetupApiErrorCodes.PreviousInstanceLoaded:
                case SetupApiErrorCodes.DeviceFailed:
                    return "Starte den PC neu. Bleibt der Fehler, installiere den Treiber neu "
                        + "(Treiber-Scan) oder spiele auf der Seite „Wiederherstellung“ die "
                        + "vorherige Version ein, falls das Gerät vor einer Treiberänderung "
                        + "funktioniert hat.";

                case SetupApiErrorCodes.DeviceReportedProblem:
                    return "Windows hat das Gerät angehalten, weil es einen Fehler gemeldet hat. "
                        + "Prüfe Kabel und Anschluss, starte den PC neu und installiere bei "
                        + "Bedarf einen aktuellen Treiber des Herstellers.";

                // Every resource- or firmware-related code leads to advice outside the program,
                // and the text states that TreiberPilot leaves the firmware unchanged.
                case SetupApiErrorCodes.NoAvailableResource:
                case SetupApiErrorCodes.ConfigurationError:
                case SetupApiErrorCodes.ResourcesUnidentified:
                case SetupApiErrorCodes.BiosResourceConflict:
                case SetupApiErrorCodes.BiosNotAvailable:
                case SetupApiErrorCodes.NoInterruptResource:
                case SetupApiErrorCodes.FirmwareError:
                    return "Ein Ressourcen- oder Firmwareproblem: Prüfe die Einstellungen im "
                        + "BIOS/UEFI und frage beim Hersteller des PCs nach einem Firmware-Update. "
                        + "TreiberPilot verändert die Firmware nicht.";

                case SetupApiErrorCodes.NeedsRestart:
                    return "Starte den PC neu, damit das Gerät funktioniert.";

                case SetupApiErrorCodes.DriverRegistryError:
                case SetupApiErrorCodes.RegistryCorrupt:
                    return "Die Registrierungsdaten des Treibers sind beschädigt. Deinstalliere das "
                        + "Gerät im Geräte-Manager und lass es von Windows neu erkennen; "
                        + "installiere danach den Treiber neu.";

                // This text matches the Disabled status fallback below, so a disabled device reads
                // the same whether or not it reports the code. Keep both texts in step.
                case SetupApiErrorCodes.Disabled:
                    return "Das Gerät ist deaktiviert. Aktiviere es im Geräte-Manager, falls du es benötigst.";

                case SetupApiErrorCodes.DriverServiceDisabled:
                    return "Der Treiberdienst ist deaktiviert. Installiere den Treiber neu oder "
                        + "prüfe, ob ein Programm ihn absichtlich abgeschaltet hat.";

                case SetupApiErrorCodes.DisabledByService:
                    return "Ein Programm oder Dienst hat das Gerät abgeschaltet. Starte den PC neu.";

                case SetupApiErrorCodes.BlockedFromLoading:
                    return "Windows hat den Treiber wegen bekannter Probleme blockiert. Verwende einen "
                        + "aktuellen Treiber vom Hersteller oder über Windows Update (Treiber-Scan).";

                case SetupApiErrorCodes.UntrustedDriver:
                    return "Die Signatur des Treibers kann nicht geprüft werden. Installiere einen "
                        + "signierten Treiber vom Hersteller oder über Windows Update (Treiber-Scan).";

                case SetupApiErrorCodes.NeedsReset:
                    return "Das Gerät wird zurückgesetzt. Warte kurz und starte den PC neu, "
                        + "falls es nicht wieder funktioniert.";
            }
        }

        // This is reached with no code or with an unmatched code. Any status other than Disabled
        // and DriverMissing, for example Error, gets the generic advice to open the details and
        // run a scan.
        return status switch
        {
            DeviceStatus.Disabled => "Das Gerät ist deaktiviert. Aktiviere es im Geräte-Manager, falls du es benötigst.",
            DeviceStatus.DriverMissing
                => "Starte einen Treiber-Scan: TreiberPilot sucht über Windows Update und beim Hersteller nach einem passenden Treiber.",
            _ => "Öffne die Gerätedetails und führe einen Treiber-Scan durch.",
        };
    }
}
