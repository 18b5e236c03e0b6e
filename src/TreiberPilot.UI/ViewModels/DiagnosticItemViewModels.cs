using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using TreiberPilot.Diagnostics;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Anzeigedaten für eine Systemangabe.</summary>
public sealed record DiagnosticTileViewModel(string Label, string Value, string ScanKind, string Glyph);

/// <summary>Anzeigedaten für einen Befund.</summary>
public sealed class DiagnosticFindingItemViewModel
{
    public DiagnosticFindingItemViewModel(
        DiagnosticFinding finding,
        IAsyncRelayCommand<string>? openDevice)
    {
        Finding = finding;
        EvidenceBadge = DiagnosticsViewModel.EvidenceBadge(finding.Evidence);
        SeverityBadge = DiagnosticsViewModel.SeverityBadge(finding.Severity);
        // A null command means the finding has no device to open. HasDevice depends only on this,
        // not on the finding itself.
        OpenDeviceCommand = openDevice;
    }

    public DiagnosticFinding Finding { get; }

    /// <summary>Belegqualität als Chip.</summary>
    public StatusBadgeViewModel EvidenceBadge { get; }

    /// <summary>Schwerebadge in gelber‑roter Farbe.</summary>
    public StatusBadgeViewModel SeverityBadge { get; }

    /// <summary>Quellenangabe für die Erkennung.</summary>
    public string SourceText => "Quelle: " + Finding.Source;

    /// <summary>Befehl zum Öffnen des Geräts.</summary>
    public IAsyncRelayCommand<string>? OpenDeviceCommand { get; }

    /// <summary>Ob der Befund ein Gerät nennt, auf das man zeigen kann.</summary>
    public bool HasDevice => OpenDeviceCommand is not null;
}

/// <summary>Anzeigedaten für ein Ereignis der Treiberchronologie.</summary>
public sealed class DiagnosticEventItemViewModel
{
    public DiagnosticEventItemViewModel(DiagnosticEvent e)
    {
        Event = e;

        // Text and badges are fixed when the item is built, so a later change to the event is not
        // reflected.
        TimeText = DiagnosticsViewModel.Format(e.Time);
        SeverityBadge = DiagnosticsViewModel.SeverityBadge(e.Severity);

        // A bug check wins over the driver name. The version is appended only when known, and the
        // text stays null when neither is present.
        AffectedText = e.BugCheck is { } bugCheck
            ? "Code " + bugCheck.CodeText
            : e.DriverName is null
                ? null
                : "Betroffen: " + e.DriverName + (e.DriverVersion is null ? "" : " " + e.DriverVersion);

        // The prefix is added only when Windows supplied a message. Otherwise the text stays null.
        MessageText = e.Message is null ? null : "Meldung von Windows: " + e.Message;
    }

    public DiagnosticEvent Event { get; }
    public string TimeText { get; }

    /// <summary>Schwerebadge in gelber‑roter Farbe.</summary>
    public StatusBadgeViewModel SeverityBadge { get; }

    /// <summary>Betroffener Treiber, falls Text vorhanden.</summary>
    public string? AffectedText { get; }

    /// <summary>Schilderung des Ereignisses.</summary>
    public string? MessageText { get; }
}

/// <summary>Anzeigedaten für ein Gerät mit gemeldeten Fehlern.</summary>
public sealed class DeviceErrorItemViewModel
{
    public DeviceErrorItemViewModel(DeviceErrorFinding device, IAsyncRelayCommand<string>? openDevice)
    {
        Device = device;
        // A reported error code is preferred. Without one, the text falls back to the device
        // status.
        CodeText = device.ErrorCode is { } code
            ? "Code " + code.ToString(CultureInfo.InvariantCulture)
            : DeviceProblemCodesText(device.Status);
        SeverityBadge = DiagnosticsViewModel.SeverityBadge(device.Severity);
        OpenDeviceCommand = openDevice;
    }

    public DeviceErrorFinding Device { get; }

    /// <summary>Fehlercode als Text.</summary>
    public string CodeText { get; }

    /// <summary>Schwerebadge in gelber‑roter Farbe.</summary>
    public StatusBadgeViewModel SeverityBadge { get; }

    /// <summary>Befehl zum Öffnen des Geräts.</summary>
    public IAsyncRelayCommand<string>? OpenDeviceCommand { get; }

    private static string DeviceProblemCodesText(DeviceStatus status) => DeviceProblemCodes.StatusText(status);
}

/// <summary>Anzeigedaten für eine Ereignisart der Zeitleiste.</summary>
public sealed class TimelineItemViewModel
{
    public TimelineItemViewModel(TimelineEntry entry)
    {
        Entry = entry;
        TimeText = DiagnosticsViewModel.Format(entry.Time);
        // Any kind not listed, including ones added later, is shown as a neutral "Treiberwechsel"
        // badge.
        KindBadge = entry.Kind switch
        {
            TimelineKind.BlueScreen => new StatusBadgeViewModel("Problem", "Bluescreen"),
            TimelineKind.UnexpectedShutdown => new StatusBadgeViewModel("Problem", "Neustart"),
            TimelineKind.Error => new StatusBadgeViewModel("Check", "Problem"),
            TimelineKind.Installation => new StatusBadgeViewModel("Update", "TreiberPilot"),
            TimelineKind.Revert => new StatusBadgeViewModel("Update", "Rückgängig"),
            TimelineKind.Restore => new StatusBadgeViewModel("Update", "Sicherung"),
            _ => new StatusBadgeViewModel("Neutral", "Treiberwechsel"),
        };
        // Bug checks and device errors share one warning glyph. Every kind not listed gets the
        // default glyph.
        Glyph = entry.Kind switch
        {
            TimelineKind.BlueScreen or TimelineKind.Error => "\uE7BA",
            TimelineKind.UnexpectedShutdown => "\uE7E8",
            _ => "\uE8FD",
        };
    }

    public TimelineEntry Entry { get; }
    public string TimeText { get; }

    /// <summary>Badge je Ereignisart.</summary>
    public StatusBadgeViewModel KindBadge { get; }

    /// <summary>Symbol je Ereignisart.</summary>
    public string Glyph { get; }
}

/// <summary>Ein Windows-Prüfprogramm der Oberfläche.</summary>
public sealed partial class SystemToolItemViewModel : ObservableObject
{
    public SystemToolItemViewModel(
        SystemTool tool, string description, IAsyncRelayCommand<SystemTool> run)
    {
        Tool = tool;
        Name = SystemToolDefinitions.DisplayName(tool);
        Description = description;
        // Combines the command line with the expected duration for display, for example "<command>
        // · Dauer <duration>".
        CommandText = SystemToolDefinitions.CommandLine(tool) + " · Dauer " +
            SystemToolDefinitions.ExpectedDuration(tool);
        IsRepair = SystemToolDefinitions.IsRepair(tool);
        // Repair tools are marked as needing double confirmation, and check-only tools as
        // harmless. The button text below follows the same split.
        Badge = SystemToolDefinitions.IsRepair(tool)
            ? new StatusBadgeViewModel("Check", "Repariert – doppelte Bestätigung")
            : new StatusBadgeViewModel("Ok", "Nur prüfen");
        ButtonText = SystemToolDefinitions.IsRepair(tool) ? "Reparieren …" : "Prüfen";
        RunCommand = run;
    }

    public SystemTool Tool { get; }
    public string Name { get; }
    public string Description { get; }
    public string CommandText { get; }
    public bool IsRepair { get; }
    public StatusBadgeViewModel Badge { get; }
    public string ButtonText { get; }
    public IAsyncRelayCommand<SystemTool> RunCommand { get; }

    /// <summary>Ob der Dienst erreichbar ist.</summary>
    [ObservableProperty]
    private bool serviceAvailable = true;
}

/// <summary>Anzeigedaten für ein Ergebnis eines Prüfprogrammlaufs.</summary>
public sealed class SystemToolResultViewModel
{
    public SystemToolResultViewModel(SystemToolResult result)
    {
        Result = result;
        Title = SystemToolDefinitions.DisplayName(result.Tool);
        // Verdicts not listed are shown as neutral "Nicht eindeutig" rather than as success or
        // failure.
        Badge = result.Verdict switch
        {
            SystemToolVerdict.Healthy => new StatusBadgeViewModel("Ok", "In Ordnung"),
            SystemToolVerdict.Repaired => new StatusBadgeViewModel("Ok", "Repariert"),
            SystemToolVerdict.ProblemsFound => new StatusBadgeViewModel("Check", "Probleme gefunden"),
            SystemToolVerdict.NotRepairable => new StatusBadgeViewModel("Problem", "Nicht reparierbar"),
            SystemToolVerdict.Failed => new StatusBadgeViewModel("Problem", "Fehlgeschlagen"),
            _ => new StatusBadgeViewModel("Neutral", "Nicht eindeutig"),
        };
        // Only parts that are present are joined. A missing exit code, a duration of zero or less,
        // and a null log hint are left out, so the text is empty when none apply. A run of 125
        // seconds shows as "Dauer 2:05 min", one of 65 minutes as "Dauer 65:00 min".
        DetailText = string.Join(" · ", new[]
        {
            result.ExitCode is { } code ? "Exitcode " + code.ToString(CultureInfo.InvariantCulture) : null,
            result.Duration > TimeSpan.Zero
                ? "Dauer " + string.Create(CultureInfo.InvariantCulture, $"{(int)result.Duration.TotalMinutes}:{result.Duration.Seconds:00}") + " min" : null,
            result.LogHint,
        }.Where(static s => s is not null));
        // Tail lines are joined with line breaks. With no lines this is empty and HasOutput is
        // false.
        OutputText = string.Join("\n", result.OutputTail);
    }

    public SystemToolResult Result { get; }
    public string Title { get; }
    public StatusBadgeViewModel Badge { get; }
    public string DetailText { get; }
    public string OutputText { get; }
    public bool HasOutput => Result.OutputTail.Count > 0;
}

/// <summary>Eintrag im Auswahlfeld für eine Filtergruppe.</summary>
public sealed record DriverFilterOption(DriverFilter Value, string Label)
{
    /// <summary>
    /// Returning the label lets a combo box without an item template show readable text.
    /// </summary>
    public override string ToString() => Label;
}
