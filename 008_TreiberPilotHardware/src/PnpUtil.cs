using System.Globalization;
using TreiberPilot.Core.Services;

namespace TreiberPilot.Hardware;

/// <summary>
/// Startet pnputil.exe und zerlegt seine Ausgabe. Unter Windows liegt es im Systemordner; auf
/// anderen Systemen wird ein Programm dieses Namens über PATH gesucht.
/// </summary>
public static class PnpUtil
{
    public static string ExecutablePath => ToolProcess.SystemTool("pnputil.exe");

    /// <summary>Runs pnputil; see <see cref="ToolProcess.RunAsync"/>.</summary>
    public static Task<(int? ExitCode, string Output, bool TimedOut)> RunAsync(
        IEnumerable<string> arguments, TimeSpan timeout, CancellationToken cancellationToken) =>
        ToolProcess.RunAsync(ExecutablePath, arguments, timeout, cancellationToken);

    /// <summary>
    /// Splits the "Name:   Value" lines of the output; lines without a name are skipped and the
    /// indentation of a line is kept as its depth.
    /// </summary>
    public static IReadOnlyList<(int Depth, string Key, string Value)> ParseLines(string output)
    {
        var lines = new List<(int, string, string)>();
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var depth = line.Length - line.TrimStart().Length;
            lines.Add((depth, line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }

        return lines;
    }

    /// <summary>"MM/dd/yyyy 1.2.3.4" as pnputil prints it: the date and the version.</summary>
    public static (DateTimeOffset? Date, string? Version) ParseDriverVersion(string? value)
    {
        var parts = (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return (null, parts.Length == 1 ? parts[0] : null);
        }

        var date = DateTime.TryParseExact(parts[0], ["MM/dd/yyyy", "M/d/yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? new DateTimeOffset(parsed, TimeSpan.Zero)
            : (DateTimeOffset?)null;
        return (date, parts[^1]);
    }
}
