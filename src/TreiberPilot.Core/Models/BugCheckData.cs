/*
 * Holds a bug-check code and its parameters, and formats both as zero-padded uppercase hex.
 */
using System.Collections.Generic;
using System.Linq;

namespace TreiberPilot.Core.Models;

public sealed record BugCheckData(uint Code, IReadOnlyList<ulong> Parameters)
{
    /// <summary>
    /// For example, code 0x50 renders as "0x00000050".
    /// </summary>
    public string CodeText => $"0x{Code:X8}";

    /// <summary>
    /// Each parameter is padded to 16 hex digits, and the parameters are joined with ", ".
    /// </summary>
    public string ParametersText => string.Join(", ", Parameters.Select(p => $"0x{p:X16}"));
}
