using System.Globalization;

using TreiberPilot.Core.Models;

namespace TreiberPilot.Service.Installation;

/// <summary>
/// Ergebnis der Treibersicherung vor einer Installation. <see cref="Succeeded"/> gilt auch dann, wenn es
/// für die Sicherung nichts zu tun gab – etwa bei einem Windows-Bordtreiber, der im System bleibt.
/// <see cref="BackupPath"/> ist nur gesetzt, wenn tatsächlich gesichert wurde.
/// </summary>
internal sealed record DriverBackupResult(
	/// <summary>Ob die Installation sicher weitergehen darf.</summary>
	bool Succeeded,
	/// <summary>Ordner der Sicherung – gesetzt, wenn die Sicherung gelungen ist.</summary>
	string? BackupPath,
	/// <summary>Menschenlesbare Begründung.</summary>
	string Message,
	/// <summary>Rückgabewert von pnputil, falls eine Sicherung ausgeführt wurde.</summary>
	int? ExitCode = null);

/// <summary>
/// Sichert den bisherigen Treiber mit <c>pnputil /export-driver</c>, bevor er ersetzt wird.
/// Ein Windows-Bordtreiber wird nicht gesichert: Er bleibt im System. Scheitert eine nötige Sicherung,
/// wird <c>false</c> gemeldet; die Installation wird dann nicht ausgeführt.
/// </summary>
internal static class DriverBackup
{
	public static async Task<DriverBackupResult> RunAsync(
		IPnpUtilInstaller pnpUtil,
		ServicePaths paths,
		TimeProvider time,
		HardwareDevice device,
		string deviceName,
		InstallLog log,
		Func<string, Task> step,
		CancellationToken cancellationToken)
	{
		// Only a published OEM INF is exported. A null InfName or a built-in INF still counts as
		// success, with BackupPath null.
		if (!PnpUtilInstaller.IsPublishedOemInf(device.InfName))
		{
			// Kein veröffentlichtes OEM-INF: Das Gerät hatte keinen Treiber, oder es ist ein
			// Windows-Bordtreiber, der im System bleibt.
			var nothingToBackUp = device.InfName == null
				? "Keine Sicherung nötig: Das Gerät hatte keinen Treiber."
				: "Keine Sicherung nötig: Der bisherige Treiber ist ein Windows-Bordtreiber und bleibt im System erhalten.";
			log.Write("  " + nothingToBackUp);
			return new DriverBackupResult(true, null, nothingToBackUp);
		}

		await step($"Bisheriger Treiber ({device.InfName}) wird gesichert …").ConfigureAwait(false);
		// One folder per backup, named by local time to the second plus the sanitized device name,
		// for example "yyyyMMdd-HHmmss-<name>".
		var target = Path.Combine(paths.Backups, $"{time.GetLocalNow():yyyyMMdd-HHmmss}-{InstallLog.SafeName(deviceName)}");
		var backup = await pnpUtil.ExportDriverAsync(device.InfName, target, cancellationToken).ConfigureAwait(false);
		log.Write($"  export-driver: Exitcode {backup.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–"}" +
		          (backup.TimedOut ? " (Zeitüberschreitung)" : ""));
		// A missing exit code also counts as a failure, because null != 0 is true. The caller then
		// skips the installation.
		if (backup.TimedOut || backup.ExitCode != 0)
		{
			return new DriverBackupResult(false, null,
				"Die Sicherung des bisherigen Treibers ist fehlgeschlagen – zur Sicherheit wurde nichts installiert.",
				backup.ExitCode);
		}

		log.Write("  Bisheriger Treiber gesichert.");
		// BackupPath is set only on this path.
		return new DriverBackupResult(true, target, "Bisheriger Treiber gesichert.", backup.ExitCode);
	}
}
