/*
 * Describes each minidump file's name, size, write time and parsed crash data, and a list result
 * that holds those entries with an availability flag and a message.
 */
using System;
using System.Collections.Generic;

namespace TreiberPilot.Core.Models;

public sealed record MinidumpInfo(
    string FileName,
    long SizeBytes,
    DateTimeOffset LastWriteTime,
    DateTimeOffset? CrashTime,
    BugCheckData? BugCheck,
    int? WindowsBuild,
    string? DumpType,
    string? Error);

public sealed record MinidumpListResult(
    bool Available,
    IReadOnlyList<MinidumpInfo> Dumps,
    string Message);
