/*
 * Drives the diagnosis from raw input to finished output. Event records written as wevtutil XML
 * and device records go through AnalyzeAsync, which returns findings, a timeline and bluescreens,
 * and the report generator renders those as text and HTML. The smaller tests pin down the pieces
 * this path uses: EventClassifier for single events, DeviceErrorAnalyzer for problem codes,
 * MinidumpReader for dump headers and SystemToolDefinitions for sfc and dism output. Expected
 * strings are the German texts the code produces, so any change of wording must be mirrored here.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;
using TreiberPilot.Hardware;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>The diagnosis composes the stand-ins, which put their programs on PATH, so it runs with the other machine tests.</summary>
[Collection("Machine")]
public sealed class DiagnosticsTests
{
    /// <summary>
    /// Used both as the channel of most events and as the log name the classifier theory falls back
    /// to.
    /// </summary>
    private const string Sys = "System";
    /// <summary>
    /// Every element that Event builds is put in this namespace, as wevtutil output has it.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>An event record as `wevtutil qe /f:xml` prints it; an empty name gives an unnamed Data value.</summary>
    private static XElement Event(string log, string provider, int id, int level, DateTimeOffset time, params (string Name, string Value)[] data) =>
        new(Ns + "Event",
            new XElement(Ns + "System",
                new XElement(Ns + "Provider", new XAttribute("Name", provider)),
                new XElement(Ns + "EventID", id),
                new XElement(Ns + "Level", level),
                new XElement(Ns + "TimeCreated", new XAttribute("SystemTime", time.UtcDateTime.ToString("O"))),
                new XElement(Ns + "Channel", log)),
            new XElement(Ns + "EventData", data.Select(d =>
                new XElement(Ns + "Data", d.Name.Length == 0 ? null : new XAttribute("Name", d.Name), d.Value))));

    /// <summary>
    /// Every record shares the same present status flags and class, and only the id suffix and the
    /// problem code vary. A problem code of 0 yields no device finding, as device A shows.
    /// </summary>
    private static RawDeviceRecord Device(string id, uint problem) => new()
    {
        InstanceId = @"PCI\VEN_8086&DEV_" + id, Description = "Gerät " + id, ClassName = "Net",
        IsPresent = true, StatusFlags = 0x0180200Au, ProblemCode = problem,
    };

    [Fact]
    public async Task DiagnosisTurnsEventsAndDevicesIntoFindingsTimelineAndReport()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        // Awaited first because the analysis reads the installation history from the database.
        await host.InitializedAsync();
        // All times are offsets from now, so every event falls inside the 30-day window that the
        // report names.
        var now = DateTimeOffset.UtcNow;
        // Newest first, the dated entries are disk at −5 h, display at −10 h, bluescreen at −20 h,
        // the restore from history at −22 h, the driver change at −30 h and the power cut at −50
        // h.
        XElement[] events =
        [
            // power cut: Kernel-Power 41 without a stop code, its 6008 echo is merged into it
            Event(Sys, "Microsoft-Windows-Kernel-Power", 41, 1, now.AddHours(-50), ("BugcheckCode", "0")),
            Event(Sys, "EventLog", 6008, 2, now.AddHours(-50).AddMinutes(1)),
            Event("Microsoft-Windows-Kernel-PnP/Configuration", "Microsoft-Windows-Kernel-PnP", 400, 4, now.AddHours(-30),
                ("DeviceInstanceId", @"PCI\VEN_10DE&DEV_2484\4&1"), ("DriverName", "nv_dispi.inf"), ("DriverVersion", "31.0.15.5222"),
                ("DriverProvider", "NVIDIA"), ("DriverInbox", "false"), ("DeviceUpdated", "true")),
            // bluescreen, witnessed by the bug check event and by Kernel-Power 41 with the same code
            Event(Sys, "Microsoft-Windows-Kernel-Power", 41, 1, now.AddHours(-20).AddMinutes(-1),
                ("BugcheckCode", "59"), ("BugcheckParameter1", "0xc0000005")),
            Event(Sys, "Microsoft-Windows-WER-SystemErrorReporting", 1001, 2, now.AddHours(-20),
                ("param1", "0x0000003b (0x00000000c0000005, 0xfffff8034a1b2c3d, 0xffffd00012345678, 0x0000000000000000)"),
                ("param2", @"C:\Windows\MEMORY.DMP")),
            Event(Sys, "Display", 4101, 3, now.AddHours(-10), ("", "nvlddmkm"), ("", "")),
            Event(Sys, "disk", 7, 2, now.AddHours(-5), ("", @"\Device\Harddisk0\DR0")),
        ];
        Directory.CreateDirectory(Path.Combine(host.Machine.Path, MachineFolder.EventsFolder));
        // The records are concatenated with no enclosing root element and stored as System.xml in
        // the machine's events folder.
        File.WriteAllText(Path.Combine(host.Machine.Path, MachineFolder.EventsFolder, "System.xml"), string.Concat(events.Select(e => e.ToString())));
        // A has problem code 0 and gives no finding. B, C and E give the three device findings,
        // with codes 14, 22 and 28.
        host.Machine.Write(MachineFolder.DevicesFile, new[] { Device("A", 0), Device("B", 14), Device("C", 22), Device("E", 28) });
        // A successful record whose source is DiagnosticTimelineBuilder.RestoreSource, dated −22
        // h. It appears as "Sicherung eingespielt" both among the correlations and in the
        // timeline.
        await host.Get<IInstallationHistoryRepository>().SaveAsync(new InstallationRecord(@"PCI\VEN_8086&DEV_A", "Intel(R) Ethernet",
            DiagnosticTimelineBuilder.RestoreSource, null, "1.2.0.0", "1.0.0.0", "1.0.0.0", OperationOutcome.Succeeded, RestartRequirement.NotRequired,
            0, "", null, null, null, null, null, now.AddHours(-22)), CancellationToken.None);

        var report = await host.Get<IDiagnosticService>().AnalyzeAsync(new DiagnosticOptions(), null, CancellationToken.None);

        // The bluescreen counts once although two events witness it: the Kernel-Power 41 with code
        // 59, which is 0x3B, merges with the WER 1001 a minute later. The power cut's 6008 echo
        // likewise merges into one unexpected restart. Code 28 is ranked above the correlations,
        // while codes 14 and 22 come last.
        Assert.Equal(
        [
            "1 Bluescreen in den letzten 30 Tagen",
            "1 unerwarteter Neustart in den letzten 30 Tagen",
            "Datenträger- oder Dateisystemfehler: 1× in den letzten 30 Tagen",
            "Gerät E: Code 28",
            "Grafiktreiber reagierte nicht mehr: 1× in den letzten 30 Tagen",
            "Zeitlicher Zusammenhang: Sicherung eingespielt: Intel(R) Ethernet",
            "Zeitlicher Zusammenhang: nv_dispi.inf",
            "Mögliche Ursache für 0x0000003B",
            "Gerät B: Code 14",
            "Gerät C: Code 22",
        ], report.Findings.Select(f => f.Title));
        // Index 6 is the nv_dispi.inf correlation. The driver change at −30 h is followed by the
        // bluescreen at −20 h (10 hours later) and the display failure at −10 h (20 hours later),
        // so both fall within the 20 hours named in Detail.
        var correlation = report.Findings[6];
        Assert.Equal((EvidenceLevel.Indication, DiagnosticCategory.Correlation), (correlation.Evidence, correlation.Category));
        Assert.Contains("Danach (innerhalb von 20 Stunden): Bluescreen 0x0000003B, Ausfall des Grafiktreibers.", correlation.Detail);
        // Newest first: disk at −5 h and display at −10 h as Error, then bluescreen at −20 h,
        // restore at −22 h and driver change at −30 h. The power cut at −50 h is not among the
        // timeline kinds.
        Assert.Equal(
            [TimelineKind.Error, TimelineKind.Error, TimelineKind.BlueScreen, TimelineKind.Restore, TimelineKind.DriverChange],
            report.Timeline.Select(t => t.Kind));
        var blueScreen = Assert.Single(report.BlueScreens);
        Assert.Equal("SYSTEM_SERVICE_EXCEPTION", blueScreen.CodeName);
        // The Bluescreen page hands the analyzer these events and this timeline too.
        Assert.Equal(["Sicherung eingespielt: Intel(R) Ethernet", "nv_dispi.inf"], blueScreen.RecentDriverChanges.Select(BlueScreenAnalyzer.DriverLabel));

        var generator = host.Get<IDiagnosticReportGenerator>();
        var text = generator.ToText(report);
        Assert.Contains("Zeitraum: letzte 30 Tage", text);
        Assert.Contains("[Indiz · Warnung] Zeitlicher Zusammenhang: nv_dispi.inf", text);
        // The evidence line names both events witnessing the bluescreen, the WER report first,
        // joined by a semicolon.
        Assert.Contains("  Belege: Ereignisprotokoll: System · Microsoft-Windows-WER-SystemErrorReporting · Ereignis 1001; "
            + "Ereignisprotokoll: System · Microsoft-Windows-Kernel-Power · Ereignis 41", text);
        Assert.Contains("Gerät E (Code 28): Für das Gerät ist kein Treiber installiert.", text);
        var html = generator.ToHtml(report);
        // The HTML uses the enum names Indication and Warning as CSS classes next to the German
        // labels.
        Assert.Contains("<span class=\"tag Indication\">Indiz</span><br><span class=\"Warning\">Warnung</span>", html);
        Assert.Contains("<span class=\"Notice\">Hinweis</span>", html);
        Assert.Contains("<b>Treiber laut Windows zugeordnet: nv_dispi.inf</b>", html);
    }

    /// <summary>
    /// Each row gives a provider, event id, level and one payload pair. A null kind and severity
    /// mean Classify returns null, so the event is dropped. The same provider and id can flip
    /// between dropped and rated by level alone (nvlddmkm 13, driver frameworks 10110), and for
    /// UserPnp 20001 the InstallStatus value alone moves the severity from Info to Warning.
    /// </summary>
    [Theory]
    [InlineData("Microsoft-Windows-UserPnp", 20001, 4, "InstallStatus", "0x0", DiagnosticEventKind.DriverInstalled, DiagnosticSeverity.Info)]
    [InlineData("Microsoft-Windows-UserPnp", 20001, 4, "InstallStatus", "0xE0000219", DiagnosticEventKind.DriverInstalled, DiagnosticSeverity.Warning)]
    [InlineData("Microsoft-Windows-WHEA-Logger", 19, 3, "", "", DiagnosticEventKind.HardwareError, DiagnosticSeverity.Notice)]
    [InlineData("Microsoft-Windows-WHEA-Logger", 18, 2, "", "", DiagnosticEventKind.HardwareError, DiagnosticSeverity.Critical)]
    [InlineData("Microsoft-Windows-WHEA-Logger", 3, 2, "", "", null, null)]
    [InlineData("disk", 200, 2, "", "", null, null)]
    [InlineData("stornvme", 11, 3, "", "", DiagnosticEventKind.DiskError, DiagnosticSeverity.Notice)]
    [InlineData("nvlddmkm", 13, 3, "", "", null, null)]
    [InlineData("nvlddmkm", 13, 2, "", "", DiagnosticEventKind.DisplayTimeout, DiagnosticSeverity.Notice)]
    [InlineData("Service Control Manager", 7000, 2, "param1", "Foo", DiagnosticEventKind.ServiceError, DiagnosticSeverity.Info)]
    [InlineData("Service Control Manager", 7036, 4, "param1", "Foo", null, null)]
    [InlineData("Service Control Manager", 7026, 2, "param1", "dam", DiagnosticEventKind.DriverError, DiagnosticSeverity.Notice)]
    [InlineData(EventClassifier.DriverFrameworksLog, 10110, 3, "", "", null, null)]
    [InlineData(EventClassifier.DriverFrameworksLog, 10110, 2, "", "", DiagnosticEventKind.DriverFrameworkError, DiagnosticSeverity.Notice)]
    public void ClassifierRatesEventsByProviderIdAndLevel(string provider, int id, int level, string key, string value,
        DiagnosticEventKind? kind, DiagnosticSeverity? severity)
    {
        // The driver frameworks log name is used as its own provider, and every other row is filed
        // under System.
        var log = provider == EventClassifier.DriverFrameworksLog ? provider : Sys;
        // An empty key gives a payload with one unnamed entry, which the rows without data use.
        var e = EventClassifier.Classify(new RawEventRecord(DateTimeOffset.UtcNow, log, provider, id, level,
            new Dictionary<string, string> { [key] = value }, null));

        // Comparing the nullable pair lets one assertion cover both rated and dropped rows.
        Assert.Equal((kind, severity), (e?.Kind, e?.Severity));
    }

    [Fact]
    public void ClassifierReadsProblemAndStopCodesFromThePayload()
    {
        RawEventRecord Record(string log, string provider, int id, int level, Dictionary<string, string> data) =>
            new(DateTimeOffset.UtcNow, log, provider, id, level, data, null);

        // The Problem value is hex: 0x1C is 28, so the detail carries the same text
        // DeviceErrorAnalyzer gives for code 28.
        var device = EventClassifier.Classify(Record(EventClassifier.KernelPnpLog, "Microsoft-Windows-Kernel-PnP", 411, 2,
            new() { ["DeviceInstanceId"] = "USB\\X", ["Problem"] = "0x1C" }))!;
        Assert.Equal((DiagnosticEventKind.DeviceProblem, "Windows meldet: Für das Gerät ist kein Treiber installiert."), (device.Kind, device.Detail));

        // BugcheckCode is decimal, and 209 is 0xD1. BugcheckParameter2 lands in Parameters[1]
        // because the payload counts parameters from 1 and the list from 0.
        var power = EventClassifier.Classify(Record(Sys, "Microsoft-Windows-Kernel-Power", 41, 1,
            new() { ["BugcheckCode"] = "209", ["BugcheckParameter2"] = "0x2" }))!;
        Assert.Equal((0xD1u, 2ul), (power.BugCheck!.Code, power.BugCheck.Parameters[1]));
        Assert.EndsWith("Laut Ereignis lag ein Bluescreen mit dem Code 0x000000D1 vor.", power.Detail);
    }

    [Fact]
    public void DeviceErrorAnalyzerExplainsProblemCodesAndRatesThem()
    {
        HardwareDevice Device(string name, DeviceStatus status, int? code) =>
            new() { DeviceInstanceId = "ID\\" + name, DeviceName = name, Status = status, ErrorCode = code };

        // Among the six inputs are a working device without a code and an absent device that still
        // carries code 28.
        var findings = new DeviceErrorAnalyzer().Analyze(
        [
            Device("Maus", DeviceStatus.Working, null), Device("Kamera", DeviceStatus.Error, 43),
            Device("Netz", DeviceStatus.Error, 14), Device("Bluetooth", DeviceStatus.Disabled, 22),
            Device("Drucker", DeviceStatus.NotPresent, 28), Device("", DeviceStatus.DriverMissing, null),
        ]);

        // Maus and Drucker give no finding, so an absent device is skipped even with a code. The
        // unnamed DriverMissing device is named by its instance id "ID\" and comes first, and the
        // others follow as Warning, Notice, Info.
        Assert.Equal(
        [
            ("ID\\", DiagnosticSeverity.Warning, (int?)null, "Für das Gerät ist kein Treiber installiert."),
            ("Kamera", DiagnosticSeverity.Warning, 43, "Das Gerät hat einen Fehler gemeldet und wurde angehalten."),
            ("Netz", DiagnosticSeverity.Notice, 14, "Das Gerät funktioniert erst nach einem Neustart."),
            ("Bluetooth", DiagnosticSeverity.Info, 22, "Das Gerät ist deaktiviert."),
        ], findings.Select(f => (f.DeviceName, f.Severity, f.ErrorCode, f.Explanation)));
        Assert.StartsWith("Starte einen Treiber-Scan", findings[0].Recommendation);
        Assert.Equal("Starte den PC neu, damit das Gerät funktioniert.", findings[2].Recommendation);
    }

    /// <summary>A made-up 64-bit minidump header with a bug check 0x133 (1, 0x1E00) at the given time.</summary>
    internal static byte[] MadeUpDump(DateTimeOffset crash)
    {
        // The buffer stays zero except where values are written, so every unwritten field reads as
        // 0.
        var header = new byte[MinidumpReader.HeaderSize + 100];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(header, 0);
        // These are fixed positions in the header layout MinidumpReader parses. The reader test
        // expects build 22621, code 0x133, parameters 1 and 0x1E00 and the crash time back from
        // them.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), 22621);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(56), 0x133);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(64), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), 0x1E00);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(3992), 4);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(4008), crash.ToFileTime());
        return header;
    }

    [Fact]
    public void MinidumpReaderReadsTheHeaderAndRejectsATruncatedDump()
    {
        // A fixed UTC moment, so CrashTime can be compared exactly after the round trip through a
        // file time.
        var crash = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        var header = MadeUpDump(crash);
        // A fresh temporary folder, deleted in finally even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory("treiberpilot-dumps");
        try
        {
            File.WriteAllBytes(Path.Combine(folder.FullName, "050124-1.dmp"), header);
            // The second file keeps only the first 4000 bytes, which ends before the crash time
            // written at offset 4008.
            File.WriteAllBytes(Path.Combine(folder.FullName, "050124-2.dmp"), header[..4000]);
            // Moving the complete dump's write time back to a minute after the 2024 crash leaves
            // the truncated file, written just now, as the newer one. The assertions expect it
            // first in the list.
            File.SetLastWriteTimeUtc(Path.Combine(folder.FullName, "050124-1.dmp"), crash.UtcDateTime.AddMinutes(1));

            var dumps = MinidumpReader.ReadDirectory(folder.FullName, CancellationToken.None);

            var truncated = dumps[0];
            Assert.Equal(("050124-2.dmp", null, "Das Format des Speicherabbilds wurde nicht erkannt."),
                (truncated.FileName, truncated.BugCheck, truncated.Error));
            var dump = dumps[1];
            Assert.Equal((crash, 22621, "Minidump", (string?)null), (dump.CrashTime, dump.WindowsBuild, dump.DumpType, dump.Error));
            Assert.Equal(0x133u, dump.BugCheck!.Code);
            // Parameters three and four were never written and read as 0 from the zero-filled
            // header.
            Assert.Equal([1ul, 0x1E00, 0, 0], dump.BugCheck.Parameters);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Each row gives a tool, an exit code and the console text. A null exit code gives Failed,
    /// text with no known phrase gives Unknown, and dism's error exit 0x800F081F gives Failed
    /// despite readable text. A progress bar before the phrase, as in the ScanHealth row, must not
    /// hide the phrase.
    /// </summary>
    [Theory]
    [InlineData(SystemTool.SfcVerify, 0, "Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", SystemToolVerdict.Healthy)]
    [InlineData(SystemTool.SfcVerify, 0, "Windows Resource Protection found integrity violations.", SystemToolVerdict.ProblemsFound)]
    [InlineData(SystemTool.SfcRepair, 0, "Windows Resource Protection found corrupt files and successfully repaired them.", SystemToolVerdict.Repaired)]
    [InlineData(SystemTool.SfcRepair, 0, "Windows Resource Protection found corrupt files but was unable to fix some of them.", SystemToolVerdict.NotRepairable)]
    [InlineData(SystemTool.SfcVerify, 0, "Überprüfung 100 % abgeschlossen.", SystemToolVerdict.Unknown)]
    [InlineData(SystemTool.SfcVerify, null, "", SystemToolVerdict.Failed)]
    [InlineData(SystemTool.DismCheckHealth, 0, "No component store corruption detected.", SystemToolVerdict.Healthy)]
    [InlineData(SystemTool.DismScanHealth, 0, "[==========100.0%==========]\r\nThe component store is repairable.", SystemToolVerdict.ProblemsFound)]
    [InlineData(SystemTool.DismRestoreHealth, 0, "The restore operation completed successfully.", SystemToolVerdict.Repaired)]
    [InlineData(SystemTool.DismRestoreHealth, unchecked((int)0x800F081F), "Error: 0x800f081f The source files could not be found.", SystemToolVerdict.Failed)]
    [InlineData(SystemTool.DismCheckHealth, 0, "Deployment Image Servicing and Management tool", SystemToolVerdict.Unknown)]
    public void SystemToolOutputGivesTheVerdict(SystemTool tool, int? exitCode, string output, SystemToolVerdict verdict)
    {
        // sfc writes UTF-16 into a redirected stream, dism its console code page
        var bytes = tool is SystemTool.SfcVerify or SystemTool.SfcRepair ? Encoding.Unicode.GetBytes(output) : Encoding.ASCII.GetBytes(output);

        // Decode must turn both the UTF-16 and the single-byte bytes into the same text before
        // Interpret looks for phrases. Summary must be non-empty for every verdict, Unknown and
        // Failed included.
        var (actual, summary) = SystemToolDefinitions.Interpret(tool, exitCode, SystemToolDefinitions.Decode(bytes));

        Assert.Equal(verdict, actual);
        Assert.NotEmpty(summary);
    }
}
