/*
 * Maps Windows device problem codes and device status values to German user texts.
 * SetupApiErrorCodes names the numbers, Texts holds a sentence for each, and Describe, Explain and
 * StatusText pick the text. Explain prefers a positive problem code over the status, which is how
 * DeviceChangeDetector words a newly detected problem. For example, Describe(99) gives
 * "Problemcode 99.", while Explain(Error, 0) and Explain(Error, null) both give the Error status
 * text. Explain(Working, 22) gives the text stored for code 22, because a positive code wins over
 * the status, and StatusText answers "Unbekannt" for any status it does not name.
 */
using TreiberPilot.Core.Enums;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Die Problemcodes des Windows-Konfigurations-Managers (CM_PROB_*), wie der Geräte-Manager sie
/// als „Code N“ anzeigt.
/// </summary>
public static class SetupApiErrorCodes
{
    /// <summary>
    /// Lowest named code. Explain looks codes up only when they are above zero, so a code of zero
    /// or below never reaches Texts.
    /// </summary>
    public const int NotConfigured = 1;             // CM_PROB_NOT_CONFIGURED
    public const int OutOfMemory = 3;               // CM_PROB_OUT_OF_MEMORY
    public const int BiosResourceConflict = 6;      // CM_PROB_BOOT_CONFIG_CONFLICT
    public const int CannotStart = 10;              // CM_PROB_FAILED_START
    public const int NoAvailableResource = 12;      // CM_PROB_NORMAL_CONFLICT
    public const int NeedsRestart = 14;             // CM_PROB_NEED_RESTART
    public const int ResourcesUnidentified = 16;    // CM_PROB_PARTIAL_LOG_CONF
    public const int NeedsReinstall = 18;           // CM_PROB_REINSTALL
    public const int RegistryCorrupt = 19;          // CM_PROB_REGISTRY
    /// <summary>
    /// Its text matches the one Explain gives for DeviceStatus.Disabled, so a device reads the same
    /// whether it reports the code or only the status.
    /// </summary>
    public const int Disabled = 22;                 // CM_PROB_DISABLED
    /// <summary>
    /// Its text matches the one Explain gives for DeviceStatus.DriverMissing, so either path gives
    /// the same wording.
    /// </summary>
    public const int NoDriverInstalled = 28;        // CM_PROB_FAILED_INSTALL
    public const int FirmwareError = 29;            // CM_PROB_HARDWARE_DISABLED
    public const int NoInterruptResource = 30;      // CM_PROB_CANT_SHARE_IRQ
    public const int NotWorkingProperly = 31;       // CM_PROB_FAILED_ADD
    public const int DriverServiceDisabled = 32;    // CM_PROB_DISABLED_SERVICE
    public const int ConfigurationError = 34;       // CM_PROB_NO_SOFTCONFIG
    public const int BiosNotAvailable = 35;         // CM_PROB_BIOS_TABLE
    public const int DeviceFailed = 37;             // CM_PROB_FAILED_DRIVER_ENTRY
    public const int PreviousInstanceLoaded = 38;   // CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD
    public const int DriverLoadFailed = 39;         // CM_PROB_DRIVER_FAILED_LOAD
    public const int DriverRegistryError = 40;      // CM_PROB_DRIVER_SERVICE_KEY_INVALID
    public const int DeviceReportedProblem = 43;    // CM_PROB_FAILED_POST_START
    public const int DisabledByService = 44;        // CM_PROB_HALTED
    public const int BlockedFromLoading = 48;       // CM_PROB_DRIVER_BLOCKED
    public const int UntrustedDriver = 52;          // CM_PROB_UNSIGNED_DRIVER
    /// <summary>
    /// Highest named code; Describe words any number without an entry in Texts as "Problemcode N.".
    /// </summary>
    public const int NeedsReset = 54;               // CM_PROB_DEVICE_RESET
}

/// <summary>Verständliche Texte zu Gerätestatus und Problemcodes.</summary>
public static class DeviceProblemCodes
{
    /// <summary>
    /// Keyed by problem number. 21, 45 and 47 are keyed by their bare number because no constant
    /// exists for them. Indexer initializers overwrite instead of throwing, so a repeated key would
    /// silently keep the later text. The dictionary is built once and read only through TryGetValue
    /// in Describe.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> Texts = new Dictionary<int, string>
    {
        [SetupApiErrorCodes.NotConfigured] = "Das Gerät ist nicht richtig konfiguriert.",
        [SetupApiErrorCodes.OutOfMemory] = "Der Treiber konnte nicht geladen werden, weil dem System Speicher oder Ressourcen fehlen.",
        [SetupApiErrorCodes.BiosResourceConflict] = "Die Startkonfiguration des Geräts steht im Konflikt mit anderen Geräten.",
        [SetupApiErrorCodes.CannotStart] = "Das Gerät kann nicht gestartet werden.",
        [SetupApiErrorCodes.NoAvailableResource] = "Für das Gerät sind nicht genügend freie Ressourcen vorhanden.",
        [SetupApiErrorCodes.NeedsRestart] = "Das Gerät funktioniert erst nach einem Neustart.",
        [SetupApiErrorCodes.ResourcesUnidentified] = "Windows kann nicht alle Ressourcen des Geräts bestimmen.",
        [SetupApiErrorCodes.NeedsReinstall] = "Die Treiber des Geräts müssen neu installiert werden.",
        [SetupApiErrorCodes.RegistryCorrupt] = "Die Konfigurationsdaten des Geräts in der Registrierung sind unvollständig oder beschädigt.",
        [21] = "Windows entfernt das Gerät gerade.",
        [SetupApiErrorCodes.Disabled] = "Das Gerät ist deaktiviert.",
        [SetupApiErrorCodes.NoDriverInstalled] = "Für das Gerät ist kein Treiber installiert.",
        [SetupApiErrorCodes.FirmwareError] = "Die Firmware hat dem Gerät nicht die nötigen Ressourcen zugewiesen.",
        [SetupApiErrorCodes.NoInterruptResource] = "Das Gerät erhält keinen freien Interrupt (IRQ).",
        [SetupApiErrorCodes.NotWorkingProperly] = "Windows kann die Treiber des Geräts nicht laden.",
        [SetupApiErrorCodes.DriverServiceDisabled] = "Der Treiberdienst des Geräts ist deaktiviert.",
        [SetupApiErrorCodes.ConfigurationError] = "Das Gerät muss manuell konfiguriert werden.",
        [SetupApiErrorCodes.BiosNotAvailable] = "Der Firmware des Systems fehlen Angaben zur Konfiguration des Geräts.",
        [SetupApiErrorCodes.DeviceFailed] = "Der Treiber hat beim Start einen Fehler gemeldet.",
        [SetupApiErrorCodes.PreviousInstanceLoaded] = "Eine frühere Instanz des Treibers ist noch geladen.",
        [SetupApiErrorCodes.DriverLoadFailed] = "Der Treiber ist beschädigt oder fehlt.",
        [SetupApiErrorCodes.DriverRegistryError] = "Der Dienstschlüssel des Treibers in der Registrierung fehlt oder ist fehlerhaft.",
        [SetupApiErrorCodes.DeviceReportedProblem] = "Das Gerät hat einen Fehler gemeldet und wurde angehalten.",
        [SetupApiErrorCodes.DisabledByService] = "Ein Programm oder Dienst hat das Gerät abgeschaltet.",
        [45] = "Das Gerät ist derzeit nicht angeschlossen.",
        [47] = "Das Gerät ist zum sicheren Entfernen vorbereitet.",
        [SetupApiErrorCodes.BlockedFromLoading] = "Windows hat den Treiber wegen bekannter Probleme blockiert.",
        [SetupApiErrorCodes.UntrustedDriver] = "Die digitale Signatur des Treibers kann nicht überprüft werden.",
        [SetupApiErrorCodes.NeedsReset] = "Das Gerät wird gerade zurückgesetzt.",
    };

    /// <summary>The text for one problem code; an unknown code is named by its number.</summary>
    public static string Describe(int problemCode) =>
        Texts.TryGetValue(problemCode, out var text) ? text : $"Problemcode {problemCode}.";

    /// <summary>A positive code is explained by its own text, anything else by the status.</summary>
    public static string Explain(DeviceStatus status, int? errorCode) =>
        errorCode is > 0
            ? Describe(errorCode.Value)
            : status switch
            {
                DeviceStatus.Working => "Das Gerät funktioniert einwandfrei.",
                DeviceStatus.Error => "Windows meldet einen Fehler für dieses Gerät.",
                DeviceStatus.Disabled => "Das Gerät ist deaktiviert.",
                DeviceStatus.NotPresent => "Das Gerät ist derzeit nicht angeschlossen.",
                DeviceStatus.DriverMissing => "Für das Gerät ist kein Treiber installiert.",
                _ => "Windows nennt für dieses Gerät keinen Status.",
            };

    /// <summary>Short status label for lists.</summary>
    public static string StatusText(DeviceStatus status) => status switch
    {
        DeviceStatus.Working => "Funktioniert",
        DeviceStatus.Error => "Fehler",
        DeviceStatus.Disabled => "Deaktiviert",
        DeviceStatus.NotPresent => "Nicht angeschlossen",
        DeviceStatus.DriverMissing => "Treiber fehlt",
        _ => "Unbekannt",
    };
}
