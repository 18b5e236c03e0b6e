/*
 * Immutable records hold diagnostic settings, the assembled diagnostic report and the outcome of
 * running a system tool.
 */
using System;
using System.Collections.Generic;

namespace TreiberPilot.Core.Models
{
/// <summary>
/// Days defaults to 30, and minidumps stay excluded unless requested; no range check is applied
/// here.
/// </summary>
public sealed record DiagnosticOptions(
        int Days = 30,
        bool IncludeMinidumps = false);

/// <summary>
/// Record equality compares these list properties by reference, not by their contents.
/// </summary>
public sealed record DiagnosticReport(
        DateTimeOffset CreatedAt,
        int PeriodDays,
        string WindowsVersion,
        IReadOnlyList<DiagnosticFinding> Findings,
        IReadOnlyList<DiagnosticEvent> Events,
        IReadOnlyList<DeviceErrorFinding> DeviceErrors,
        IReadOnlyList<BlueScreenEntry> BlueScreens,
        IReadOnlyList<MinidumpInfo> Minidumps,
        IReadOnlyList<TimelineEntry> Timeline,
        IReadOnlyList<string> Limitations);

/// <summary>
/// ExitCode is nullable, so a result can exist without any exit code.
/// </summary>
public sealed record SystemToolResult(
        SystemTool Tool,
        SystemToolVerdict Verdict,
        int? ExitCode,
        string Summary,
        IReadOnlyList<string> OutputTail,
        string LogHint,
        TimeSpan Duration);
}
