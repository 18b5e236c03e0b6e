/*
 * Describes one diagnostic event with its time, kind, severity, title, detail and source; the
 * optional device, driver, bug-check and message fields default to null, and Routine defaults to
 * false.
 */
using System;

namespace TreiberPilot.Core.Models;

public sealed record DiagnosticEvent(
    DateTimeOffset Time,
    DiagnosticEventKind Kind,
    DiagnosticSeverity Severity,
    string Title,
    string Detail,
    string Source,
    string? DeviceInstanceId = null,
    string? DriverName = null,
    string? DriverVersion = null,
    BugCheckData? BugCheck = null,
    string? Message = null,
    bool Routine = false);
