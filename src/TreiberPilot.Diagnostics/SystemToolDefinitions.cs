namespace TreiberPilot.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TreiberPilot.Core.Models;

/// <summary>
/// definitions of the Windows system tools sfc and dism: the exact commands, their display names and expected
/// duration, and the interpretation of their output. everything is pure, no process starts and no file is read.
/// </summary>
public static partial class SystemToolDefinitions
{
	/// <summary>
	/// relies on the numeric order of the enum: every member from SfcRepair through DismRestoreHealth
	/// counts as a repair, including any member later placed between them
	/// </summary>
	public static bool IsRepair(SystemTool tool) =>
		(int)tool >= (int)SystemTool.SfcRepair && (int)tool <= (int)SystemTool.DismRestoreHealth;

	public static string DisplayName(SystemTool tool) => tool switch
	{
		SystemTool.SfcVerify => "Systemdateien prüfen (SFC, nur prüfen)",
		SystemTool.DismCheckHealth => "Komponentenspeicher schnell prüfen (DISM CheckHealth)",
		SystemTool.DismScanHealth => "Komponentenspeicher gründlich prüfen (DISM ScanHealth)",
		SystemTool.SfcRepair => "Systemdateien reparieren (SFC /scannow)",
		SystemTool.DismRestoreHealth => "Komponentenspeicher reparieren (DISM RestoreHealth)",
		_ => tool.ToString()
	};

	/// <summary>
	/// the command as one line, for the log and the review window
	/// </summary>
	public static string CommandLine(SystemTool tool)
	{
		// throws ArgumentOutOfRangeException for a tool without a command, like Command itself
		var command = Command(tool);

		return command.FileName + " " + command.Arguments;
	}

	/// <summary>
	/// the command to start, with English output forced for dism so the phrase detection does not depend on the windows language
	/// </summary>
	public static (string FileName, string Arguments) Command(SystemTool tool) => tool switch
	{
		SystemTool.SfcVerify => ("sfc.exe", "/verifyonly"),
		SystemTool.SfcRepair => ("sfc.exe", "/scannow"),
		SystemTool.DismCheckHealth => ("dism.exe", "/Online /Cleanup-Image /CheckHealth /English"),
		SystemTool.DismScanHealth => ("dism.exe", "/Online /Cleanup-Image /ScanHealth /English"),
		SystemTool.DismRestoreHealth => ("dism.exe", "/Online /Cleanup-Image /RestoreHealth /English"),
		_ => throw new ArgumentOutOfRangeException(nameof(tool))
	};

	/// <summary>
	/// DismScanHealth and any tool not listed get the longest estimate
	/// </summary>
	public static string ExpectedDuration(SystemTool tool) => tool switch
	{
		SystemTool.DismCheckHealth => "unter einer Minute",
		SystemTool.SfcVerify or SystemTool.SfcRepair => "etwa 5 bis 20 Minuten",
		_ => "etwa 5 bis 30 Minuten"
	};

	/// <summary>
	/// the detailed log file of the tool: sfc writes to the cbs log, dism to its own log
	/// </summary>
	public static string LogHint(SystemTool tool) =>
		tool is SystemTool.SfcVerify or SystemTool.SfcRepair
			? @"Ausführliches Protokoll: C:\Windows\Logs\CBS\CBS.log"
			: @"Ausführliches Protokoll: C:\Windows\Logs\DISM\dism.log";

	/// <summary>
	/// console output as text: the redirected output of children is code page encoded on some systems
	/// and utf 16 on others, so the encoding is looked at (bom or pattern) instead of assumed
	/// </summary>
	public static string Decode(ReadOnlySpan<byte> output)
	{
		// a ff fe bom or the zero byte pattern selects utf 16; anything shorter than 2 bytes
		// always takes the code page path
		if (output.Length >= 2
			&& (output[0] == 0xFF && output[1] == 0xFE || LooksLikeUtf16(output)))
		{
			var start = output.Length >= 2 && output[0] == 0xFF && output[1] == 0xFE ? 2 : 0;

			// & ~1 drops a trailing odd byte so only whole 2 byte units are decoded, e.g. 9 bytes
			// with bom leave 7 and decode 6
			return Encoding.Unicode.GetString(output.Slice(start, (output.Length - start) & ~1));
		}

		// an unusable oem code page throws or yields null, and ascii is then the last resort,
		// which turns bytes above 127 into '?'
		try
		{
			var encoding = CodePagesEncodingProvider.Instance.GetEncoding(
				System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) ?? Encoding.ASCII;

			return encoding.GetString(output);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
		{
			return Encoding.ASCII.GetString(output);
		}
	}

	/// <summary>
	/// interleaved utf 16 without bom, typical redirect output: most bytes are ascii followed by a 0 byte
	/// </summary>
	private static bool LooksLikeUtf16(ReadOnlySpan<byte> output)
	{
		// only the first 400 bytes are sampled, so the test costs the same for long output
		var sample = output[..Math.Min(output.Length, 400)];
		var zeros = 0;

		// odd positions hold the high byte of little endian utf 16, which is 0 for ascii text
		for (var i = 1; i < sample.Length; i += 2)
		{
			if (sample[i] == 0)
			{
				zeros++;
			}
		}

		var pairs = sample.Length / 2;

		// needs at least 4 pairs (8 bytes) and zeros in 40 percent of them, e.g. a 400 byte sample
		// has 200 pairs and needs 80 zeros
		return pairs >= 4 && zeros >= pairs * 0.4;
	}

	/// <summary>
	/// console lines, ordered, empty lines and progress pictures removed and a carriage return used as a
	/// line break by buffered output already split into their own lines
	/// </summary>
	public static IReadOnlyList<string> Lines(string output)
	{
		// the progress filter runs before control characters are removed, and the second length
		// check drops lines that held only control characters
		var all = output
			.Replace("\0", string.Empty, StringComparison.Ordinal)
			.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Where(l => l.Length > 0 && !ProgressLine().IsMatch(l))
			.Select(l => new string([.. l.Where(c => !char.IsControl(c))])) // drop control chars/ANSI ESC
			.Where(l => l.Length > 0)
			.ToList();

		// DISM redraws a percentage meter by rewriting the same console line: with the control characters
		// screened out above, each percentage step is its own line "[====]  25.1%". only the last value reached
		// in a consecutive run is the result, so the meter lines of a run that continue are dropped
		var kept = new List<string>(all.Count);

		for (var i = 0; i < all.Count; i++)
		{
			// a percent line is dropped only when another one follows, so a lone percent line and
			// the last of each run stay, e.g. 10%, 50%, 100% keeps only 100%
			if (i + 1 < all.Count && IsPercentLine(all[i]) && IsPercentLine(all[i + 1]))
			{
				continue; // next iteration keeps the final percentage of the run
			}

			kept.Add(all[i]);
		}

		return kept;
	}

	/// <summary>
	/// a short line that holds a percentage, as the meter of dism
	/// </summary>
	private static bool IsPercentLine(string line) => line.Length <= 60 && PercentPattern().IsMatch(line);

	/// <summary>
	/// the newest progress percentage in a console chunk, 0 up to 100 with comma or point, or none
	/// </summary>
	public static double? ParsePercent(string chunk)
	{
		// the last match is taken because one chunk can hold several redraws of the meter
		var matches = PercentPattern().Matches(chunk);
		if (matches.Count == 0)
		{
			return null;
		}

		// a comma becomes a point so "25,1%" parses as 25.1 under the invariant culture; the
		// pattern allows up to 999, and values above 100 give null
		return double.TryParse(
			matches[^1].Groups[1].Value.Replace(',', '.'),
			System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture,
			out var value) && value is >= 0 and <= 100 ? value : null;
	}

	/// <summary>
	/// verdict from console output, looked at by marker phrases of the English and the German windows,
	/// the exit code only where no phrase matches
	/// </summary>
	public static (SystemToolVerdict Verdict, string Summary) Interpret(SystemTool tool, int? exitCode, string output)
	{
		var text = output.Replace("\0", string.Empty, StringComparison.Ordinal);
		// phrases are plain substrings ignoring case, so the order of the checks decides;
		// "Integritätsverletzungen gefunden" is contained in "keine Integritätsverletzungen
		// gefunden", so the clean check must stay ahead of the found check
		bool Has(params string[] phrases) => phrases.Any(p => text.Contains(p, StringComparison.OrdinalIgnoreCase));

		if (tool is SystemTool.SfcVerify or SystemTool.SfcRepair)
		{
			if (Has("did not find any integrity violations", "keine Integritätsverletzungen gefunden"))
			{
				return (SystemToolVerdict.Healthy, "Keine beschädigten Systemdateien gefunden.");
			}

			if (Has("found corrupt files and successfully repaired",
				"beschädigte Dateien gefunden und erfolgreich repariert"))
			{
				return (SystemToolVerdict.Repaired, "Beschädigte Systemdateien wurden gefunden und repariert. Starte den PC neu.");
			}

			if (Has("found corrupt files but was unable to fix",
				"konnte einige dieser Dateien nicht reparieren", "konnte jedoch einige"))
			{
				return (SystemToolVerdict.NotRepairable,
					"Beschädigte Systemdateien wurden gefunden, aber nicht alle konnten repariert werden. Führe zuerst DISM RestoreHealth und danach SFC erneut aus.");
			}

			if (Has("found integrity violations", "Integritätsverletzungen gefunden"))
			{
				return (SystemToolVerdict.ProblemsFound,
					"Es wurden beschädigte Systemdateien gefunden. Sie wurden nicht repariert (nur Prüfung). Die Reparatur ist unter „Reparieren“ möglich.");
			}

			if (Has("could not perform the requested operation",
				"konnte den angeforderten Vorgang nicht ausführen",
				"must be an administrator", "müssen ein Administrator"))
			{
				return (SystemToolVerdict.Failed, "SFC konnte die Prüfung nicht ausführen.");
			}

			// a null exit code is read as the tool never having run, and any exit code without a
			// matching phrase gives Unknown
			return exitCode is null
				? (SystemToolVerdict.Failed, "SFC wurde nicht ausgeführt.")
				: (SystemToolVerdict.Unknown,
					string.Create(System.Globalization.CultureInfo.InvariantCulture,
						$"Das Ergebnis von SFC ist nicht eindeutig (Exitcode {exitCode}). Sieh im Protokoll nach."));
		}

		// dism phrases are English only because Command passes /English
		if (Has("No component store corruption detected"))
		{
			return (SystemToolVerdict.Healthy, "Der Komponentenspeicher ist in Ordnung.");
		}

		if (Has("The restore operation completed successfully"))
		{
			return (SystemToolVerdict.Repaired, "Der Komponentenspeicher wurde repariert. Führe danach „Systemdateien prüfen“ erneut aus.");
		}

		if (Has("component store is repairable"))
		{
			return (SystemToolVerdict.ProblemsFound, "Der Komponentenspeicher ist beschädigt, lässt sich aber reparieren (DISM RestoreHealth).");
		}

		if (Has("component store cannot be repaired"))
		{
			return (SystemToolVerdict.NotRepairable,
				"Der Komponentenspeicher ist beschädigt und kann von DISM nicht repariert werden. Eine Reparaturinstallation von Windows kann nötig sein.");
		}

		if (Has("source files could not be found"))
		{
			return (SystemToolVerdict.Failed,
				"DISM fand keine Quelldateien für die Reparatur (Windows Update nicht erreichbar?).");
		}

		// the exit code also appears as 8 hex digits in two's complement, e.g. -1 shows as
		// 0xFFFFFFFF
		return exitCode is 0
			? (SystemToolVerdict.Unknown, "DISM wurde ohne Fehler beendet, die Ausgabe enthält aber kein eindeutiges Ergebnis.")
			: exitCode is not null
				? (SystemToolVerdict.Failed,
					string.Create(System.Globalization.CultureInfo.InvariantCulture,
						$"DISM meldet einen Fehler (Exitcode {exitCode}, 0x{exitCode:X8})."))
				: (SystemToolVerdict.Failed, "DISM wurde nicht ausgeführt.");
	}

	/// <summary>
	/// a line that is only a progress picture: percentages and the blocks of the meter
	/// </summary>
	[GeneratedRegex(@"^\[[=\s\d.,%]*\]?$|^[=\s]*\d{1,3}([.,]\d)?\s?%[=\s]*\]?$")]
	private static partial Regex ProgressLine();

	/// <summary>
	/// a percentage with up to three digits and an optional decimal place after comma or point
	/// </summary>
	[GeneratedRegex(@"(\d{1,3}(?:[.,]\d)?)\s?%")]
	private static partial Regex PercentPattern();
}
