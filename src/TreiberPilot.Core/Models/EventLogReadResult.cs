/*
 * Carries raw event records read from a log, along with notes and a flag for truncation.
 */
using System.Collections.Generic;

namespace TreiberPilot.Core.Models;

public sealed record EventLogReadResult(
    IReadOnlyList<RawEventRecord> Events,
    IReadOnlyList<string> Notes,
    bool Truncated);
