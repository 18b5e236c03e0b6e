/*
 * Maps Windows stop codes to German explanations and to a cautious hint about the likely area of
 * the fault. A single static dictionary, built once when the class is first used, is keyed by the
 * numeric code. Find does an exact lookup in it, and Explain and Assume both go through Find.
 * Explain always yields text: for an unknown code it falls back to a sentence that shows the code
 * as eight uppercase hex digits, formatted with the invariant culture, so 0x1 becomes 0x00000001
 * on every system locale. Assume yields null for unknown codes and otherwise picks a sentence by
 * the entry's area, sometimes naming a recently changed driver.
 */
using System.Globalization;

namespace TreiberPilot.Diagnostics;

/// <summary>
/// Deutsche Erklärungen zu den wichtigsten Windows-Stoppcodes (Bluescreen-Codes).
/// Reiner Zahlenabgleich: Es wird nichts interpretiert oder verändert. Nicht enthaltene
/// Codes erhalten eine neutrale Standard-Erklärung, damit zusätzlich zum Hexwert immer
/// eine verständliche Einordnung angezeigt werden kann.
/// </summary>
public static class BugCheckCatalog
{
    /// <summary>
    /// Each entry's Code becomes its key, so lookups are exact. 0x1000007E is its own entry and is
    /// not found by reducing it to 0x0000007E, which is why the variants with the 0x10000000 bit
    /// set are listed separately even where their text repeats. ToDictionary throws on a duplicate
    /// code. Because this runs in the static initializer, one duplicate would make every member of
    /// the class fail on first use. Adding a code therefore means one new entry with an unused code
    /// and an area that Assume has an arm for.
    /// </summary>
    private static readonly Dictionary<uint, BugCheckDescription> Entries =
        new BugCheckDescription[]
        {
            new(0x0000000A, "IRQL_NOT_LESS_OR_EQUAL",
                "Ein Kernelmodus-Programm (meist ein Treiber) hat auf Speicher zugegriffen, " +
                "auf den es in diesem Moment nicht zugreifen durfte.", BugCheckArea.Driver),
            new(0x00000019, "BAD_POOL_HEADER",
                "Die Verwaltung des Kernelspeichers ist beschädigt. Häufige Ursachen sind " +
                "fehlerhafte Treiber oder defekter Arbeitsspeicher.", BugCheckArea.Driver),
            new(0x0000001A, "MEMORY_MANAGEMENT",
                "Bei der Speicherverwaltung ist ein schwerer Fehler aufgetreten. Häufig ist der " +
                "Arbeitsspeicher defekt, seltener ein Treiber.", BugCheckArea.Memory),
            new(0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED",
                "Ein Kernelmodus-Programm hat einen Fehler ausgelöst, den es nicht abgefangen hat.", BugCheckArea.Driver),
            new(0x00000024, "NTFS_FILE_SYSTEM",
                "Im NTFS-Dateisystem ist ein Fehler aufgetreten. Häufig ist der Datenträger beschädigt.", BugCheckArea.Storage),
            new(0x0000003B, "SYSTEM_SERVICE_EXCEPTION",
                "Beim Wechsel von einem Programm in den Kernel ist ein Fehler aufgetreten. Häufig sind " +
                "Grafik- oder Sicherheitstreiber beteiligt.", BugCheckArea.Driver),
            new(0x0000004E, "PFN_LIST_CORRUPT",
                "Die Seitenliste der Speicherverwaltung ist beschädigt. Ursache sind oft Treiber oder " +
                "defekter Arbeitsspeicher.", BugCheckArea.Memory),
            new(0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA",
                "Es wurde auf ungültigen Speicher zugegriffen. Ursache können Treiber, Sicherheitssoftware " +
                "oder defekter Arbeitsspeicher sein.", BugCheckArea.Driver),
            new(0x0000007A, "KERNEL_DATA_INPAGE_ERROR",
                "Daten konnten nicht von der Auslagerungsdatei gelesen werden. Häufig ist der Datenträger " +
                "oder seine Verbindung fehlerhaft.", BugCheckArea.Storage),
            new(0x0000007B, "INACCESSIBLE_BOOT_DEVICE",
                "Windows konnte beim Start nicht auf das Startlaufwerk zugreifen, z. B. wegen eines " +
                "Speichercontroller-Treibers oder geänderter BIOS-Einstellungen.", BugCheckArea.Storage),
            new(0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
                "Ein Systemthread hat einen Fehler ausgelöst, der nicht abgefangen wurde. Häufig ist ein Treiber beteiligt.", BugCheckArea.Driver),
            new(0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP",
                "Der Prozessor hat einen schweren Fehler gemeldet. Ursachen sind häufig Hardware, Übertaktung " +
                "oder Treiber.", BugCheckArea.Hardware),
            new(0x00000080, "NMI_HARDWARE_FAILURE",
                "Die Hardware hat einen nicht maskierbaren Fehler gemeldet.", BugCheckArea.Hardware),
            new(0x0000008E, "KERNEL_MODE_EXCEPTION_NOT_HANDLED",
                "Ein Kernelmodus-Programm hat einen Fehler ausgelöst, den es nicht abgefangen hat.", BugCheckArea.Driver),
            new(0x0000009C, "MACHINE_CHECK_EXCEPTION",
                "Der Prozessor hat einen Hardwarefehler gemeldet.", BugCheckArea.Hardware),
            new(0x0000009F, "DRIVER_POWER_STATE_FAILURE",
                "Ein Treiber hat beim Wechsel in den Energiesparmodus oder beim Aufwachen nicht " +
                "rechtzeitig reagiert.", BugCheckArea.Power),
            new(0x000000A0, "INTERNAL_POWER_ERROR",
                "In der Energieverwaltung ist ein schwerer Fehler aufgetreten.", BugCheckArea.Power),
            new(0x000000C2, "BAD_POOL_CALLER",
                "Ein Treiber hat den Kernelspeicher falsch angefordert oder freigegeben.", BugCheckArea.Driver),
            new(0x000000C4, "DRIVER_VERIFIER_DETECTED_VIOLATION",
                "Die Treiberüberprüfung von Windows hat einen Fehler in einem Treiber erkannt.", BugCheckArea.Driver),
            new(0x000000C5, "DRIVER_CORRUPTED_EXPOOL",
                "Ein Treiber hat den Kernelspeicher beschädigt.", BugCheckArea.Driver),
            new(0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
                "Ein Treiber hat auf Speicher zugegriffen, auf den er in diesem Moment nicht zugreifen durfte.", BugCheckArea.Driver),
            new(0x000000E6, "DRIVER_VERIFIER_DMA_VIOLATION",
                "Ein Treiber hat einen unzulässigen Speicherzugriff per DMA ausgeführt.", BugCheckArea.Driver),
            new(0x000000EA, "THREAD_STUCK_IN_DEVICE_DRIVER",
                "Ein Gerätetreiber hängt in einer Endlosschleife, meist der Grafiktreiber.", BugCheckArea.Display),
            new(0x000000ED, "UNMOUNTABLE_BOOT_VOLUME",
                "Das Startlaufwerk konnte nicht eingebunden werden.", BugCheckArea.Storage),
            new(0x000000EF, "CRITICAL_PROCESS_DIED",
                "Ein für Windows unverzichtbarer Prozess wurde unerwartet beendet.", BugCheckArea.System),
            new(0x000000F4, "CRITICAL_OBJECT_TERMINATION",
                "Ein für Windows unverzichtbarer Prozess oder Thread wurde beendet, häufig wegen " +
                "Datenträgerproblemen.", BugCheckArea.Storage),
            new(0x000000FC, "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
                "Es wurde versucht, Code in einem nicht ausführbaren Speicherbereich auszuführen.", BugCheckArea.Driver),
            new(0x000000FE, "BUGCODE_USB_DRIVER",
                "In einem USB-Treiber ist ein Fehler aufgetreten.", BugCheckArea.Usb),
            new(0x00000101, "CLOCK_WATCHDOG_TIMEOUT",
                "Ein Prozessorkern hat nicht mehr reagiert. Häufig Hardware oder Übertaktung, " +
                "seltener Treiber.", BugCheckArea.Hardware),
            new(0x00000109, "CRITICAL_STRUCTURE_CORRUPTION",
                "Wichtige Kerneldaten wurden verändert, z. B. durch einen fehlerhaften Treiber oder " +
                "defekten Arbeitsspeicher.", BugCheckArea.Driver),
            new(0x0000010D, "WDF_VIOLATION",
                "Ein Treiber auf Basis des Windows Driver Frameworks hat einen Fehler gemacht.", BugCheckArea.Driver),
            new(0x00000116, "VIDEO_TDR_FAILURE",
                "Der Grafiktreiber reagierte nicht mehr und konnte nicht wiederhergestellt werden.", BugCheckArea.Display),
            new(0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED",
                "Der Grafiktreiber reagierte nicht rechtzeitig.", BugCheckArea.Display),
            new(0x00000119, "VIDEO_SCHEDULER_INTERNAL_ERROR",
                "Im Grafiksystem ist ein schwerer Fehler aufgetreten, häufig im Grafiktreiber.", BugCheckArea.Display),
            new(0x00000124, "WHEA_UNCORRECTABLE_ERROR",
                "Die Hardware hat einen nicht behebbaren Fehler gemeldet (Prozessor, Arbeitsspeicher, " +
                "Mainboard oder Stromversorgung).", BugCheckArea.Hardware),
            new(0x00000133, "DPC_WATCHDOG_VIOLATION",
                "Ein Treiber hat den Prozessor zu lange blockiert. Häufig betroffen sind Speicher-, " +
                "Netzwerk- oder Grafiktreiber.", BugCheckArea.Driver),
            new(0x00000139, "KERNEL_SECURITY_CHECK_FAILURE",
                "Der Kernel hat beschädigte Daten erkannt, häufig verursacht durch einen Treiber.", BugCheckArea.Driver),
            new(0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION",
                "Der Kernelspeicher wurde beschädigt, häufig durch einen Treiber.", BugCheckArea.Driver),
            new(0x00000144, "BUGCODE_USB3_DRIVER",
                "Im USB-3-Treiber ist ein Fehler aufgetreten.", BugCheckArea.Usb),
            new(0x00000154, "UNEXPECTED_STORE_EXCEPTION",
                "Bei der Speicherverwaltung ist ein unerwarteter Fehler aufgetreten, häufig wegen des " +
                "Datenträgers.", BugCheckArea.Storage),
            new(0x1000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M",
                    "Ein Systemthread hat einen Fehler ausgelöst, der nicht abgefangen wurde. Häufig ist ein Treiber beteiligt.", BugCheckArea.Driver),
            new(0x1000008E, "KERNEL_MODE_EXCEPTION_NOT_HANDLED_M",
                    "Ein Kernelmodus-Programm hat einen Fehler ausgelöst, den es nicht abgefangen hat.", BugCheckArea.Driver),
            new(0x100000EA, "THREAD_STUCK_IN_DEVICE_DRIVER_M",
                    "Ein Gerätetreiber hängt in einer Endlosschleife, meist der Grafiktreiber.", BugCheckArea.Display),
        }.ToDictionary(e => e.Code);

    /// <summary>Sucht die Beschreibung zu einem Stoppcode; <c>null</c>, wenn der Code unbekannt ist.</summary>
    public static BugCheckDescription? Find(uint code)
        => Entries.GetValueOrDefault(code);

    /// <summary>
    /// Eine verständliche Erklärung zu jedem Stoppcode. Bei unbekannten Codes wird ein neutraler
    /// Text mit dem Code geliefert.
    /// </summary>
    public static string Explain(uint code)
        => Find(code)?.Explanation
           ?? string.Create(CultureInfo.InvariantCulture,
               $"Windows hat mit dem Code 0x{code:X8} angehalten. Für diesen Code liegt in TreiberPilot keine Erklärung vor.");

    /// <summary>Anzahl der erklärten Codes.</summary>
    public static int Count => Entries.Count;

    /// <summary>
    /// Sagt vorsichtig, zu welchem Treiber oder Bereich ein Stoppcode häufig passt. Der Hinweis
    /// ist ausdrücklich keine Ursache: viele Stoppcodes sagen über den Treiber nichts aus, der
    /// im Absturzabbild als letztes genannt wird. Optional kommt der zuletzt geänderte Treiber
    /// dazu als zusätzlicher Anhaltspunkt.
    /// </summary>
    public static string? Assume(uint code, string? recentDriverName)
    {
        // Assume goes through Find, so it covers exactly the codes for which Explain returns real
        // text rather than the generic sentence.
        var entry = Find(code);
        // Unlike Explain, an unknown code gets no generic fallback here. Callers must handle null
        // and show no hint at all.
        if (entry is null) return null;

        // Only the area chooses the sentence; neither the code nor its explanation plays any
        // further part. For example, 0x0000001A is filed under Memory, so it gets the memory
        // sentence even though its explanation also names drivers. Two codes in the same area
        // therefore always get identical hints.
        var assumption = entry.Area switch
        {
            BugCheckArea.Driver => "Der Code deutet häufig auf einen fehlerhaften Treiber hin.",
            BugCheckArea.Display => "Der Code deutet häufig auf den Grafiktreiber hin.",
            BugCheckArea.Power => "Der Code deutet häufig auf einen Treiber hin, der Standby oder "
                                  + "Aufwachen nicht richtig unterstützt.",
            BugCheckArea.Usb => "Der Code deutet auf einen USB-Treiber oder ein USB-Gerät hin.",
            BugCheckArea.Memory => "Der Code deutet häufig auf den Arbeitsspeicher hin; ein Treiber "
                                   + "ist seltener die Ursache.",
            BugCheckArea.Storage => "Der Code deutet häufig auf den Datenträger, seine Verbindung "
                                    + "oder den Speichercontroller-Treiber hin.",
            BugCheckArea.Hardware => "Der Code deutet häufig auf ein Hardwareproblem hin (z. B. "
                                     + "Prozessor, Temperatur, Stromversorgung, Übertaktung).",
            BugCheckArea.System => "Der Code deutet auf einen beendeten Systemprozess hin, z. B. "
                                   + "wegen beschädigter Systemdateien oder Datenträgerfehler.",
            _ => null,
        };

        // Only an area value without an arm above gets here, and it returns null just like an
        // unknown code. A newly added area therefore produces no hint until it gets its own arm.
        if (assumption is null) return null;

        // The "or" patterns bind inside the "is" test before && applies. The name is added only
        // for the four driver-related areas, and only when it is non-null and non-empty. Memory,
        // Storage, Hardware and System hints never mention a driver, even if one was changed
        // shortly before.
        if (entry.Area is BugCheckArea.Driver or BugCheckArea.Display or BugCheckArea.Power
                          or BugCheckArea.Usb
            && !string.IsNullOrEmpty(recentDriverName))
        {
            // Example: code 0x00000116 is filed under Display, so with the name "abc.sys" the
            // result is the graphics-driver sentence followed by this one quoting abc.sys. The
            // same name with 0x0000001A yields only the memory sentence.
            assumption += $" Kurz davor wurde „{recentDriverName}“ geändert – das macht diesen "
                          + "Treiber zu einem möglichen Kandidaten, beweist aber nichts.";
        }

        // The result is one or two sentences, each ending in a period. They are joined by the
        // leading space of the appended text.
        return assumption;
    }
}
