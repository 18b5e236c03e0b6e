/*
 * Checks each request from the app, answers status and minidump queries at once, and runs the long
 * operations one at a time: a system tool, a verified or Windows Update driver install, a backup
 * restore, or a revert. These long operations share _installGate and the _busy flag. Each one
 * takes the gate without waiting, sets the flag, streams progress stages through send, and sends
 * one result. It then clears the flag and releases the gate in finally. Install actions must also
 * pass the license gate, and any action that is neither answered directly nor one of these long
 * operations is refused.
 */
using Microsoft.Extensions.Logging;

using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;
using TreiberPilot.Service.Installation;

namespace TreiberPilot.Service.Ipc;

/// <summary>
/// Nimmt die Anfragen der App entgegen und beantwortet sie. Unbekannte Aktionen werden abgelehnt.
/// Installationen, Wiederherstellungen und Systemprüfungen laufen einzeln; eine zweite gleichzeitige
/// Anfrage dieser Art wird abgewiesen.
/// </summary>
public sealed class ServiceCommandHandler : IDisposable
{
	private readonly IDriverInstallPipeline _pipeline;
	private readonly IWindowsUpdateInstallPipeline _windowsUpdatePipeline;
	private readonly IDriverRestorePipeline _restorePipeline;
	private readonly IServiceDiagnostics? _diagnostics;
	private readonly ILogger<ServiceCommandHandler> _logger;
	private readonly ILicenseGate? _licenseGate;
	/// <summary>
	/// Holds 1 while a long operation has the gate and 0 otherwise, so status replies can report it
	/// through IsBusy without touching the semaphore.
	/// </summary>
	private int _busy;
	/// <summary>
	/// Has one slot, shared by system tools and every install and restore kind, so an SFC or DISM
	/// run and an install also exclude each other.
	/// </summary>
	private readonly SemaphoreSlim _installGate = new(1, 1);

	/// <summary>Version des Dienstes – die App vergleicht sie mit ihrer eigenen.</summary>
	public static string ServiceVersion { get; } =
		typeof(ServiceCommandHandler).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

	public ServiceCommandHandler(
		IDriverInstallPipeline pipeline,
		IWindowsUpdateInstallPipeline windowsUpdatePipeline,
		IDriverRestorePipeline restorePipeline,
		ILogger<ServiceCommandHandler> logger,
		IServiceDiagnostics? diagnostics = null,
		ILicenseGate? licenseGate = null)
	{
		_pipeline = pipeline;
		_windowsUpdatePipeline = windowsUpdatePipeline;
		_restorePipeline = restorePipeline;
		_logger = logger;
		_diagnostics = diagnostics;
		_licenseGate = licenseGate;
	}

	public bool IsBusy => Volatile.Read(ref _busy) == 1;

	public async Task HandleAsync(IpcRequest request, Func<IpcResponse, Task> send, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(send);

		// An invalid request gets an Error response and never reaches the switch, the license
		// check or the gate.
		var problem = IpcRequestValidator.Validate(request);
		if (problem != null)
		{
			_logger.LogWarning("Anfrage abgewiesen: {Error}", problem);
			await send(new IpcResponse(IpcResponseTypes.Error, null, null, problem)).ConfigureAwait(false);
			return;
		}

		switch (request.Action)
		{
			case IpcActions.Ping:
			case IpcActions.GetStatus:
				await send(new IpcResponse(IpcResponseTypes.Status, Version: ServiceVersion, Busy: IsBusy))
					.ConfigureAwait(false);
				return;

			case IpcActions.ReadMinidumps:
				await send(_diagnostics == null
					? new IpcResponse(IpcResponseTypes.Error,
						Error: "Noch nicht verfügbar – diese Version des Dienstes kann keine Minidumps lesen.")
					: new IpcResponse(IpcResponseTypes.Result, MinidumpResult: _diagnostics.ReadMinidumps(cancellationToken)))
					.ConfigureAwait(false);
				return;

			case IpcActions.RunSystemTool:
				if (_diagnostics == null)
				{
					await send(new IpcResponse(IpcResponseTypes.Error,
						Error: "Noch nicht verfügbar – diese Version des Dienstes kann SFC und DISM nicht ausführen."))
						.ConfigureAwait(false);
					return;
				}
				// A zero timeout tries to take the gate without waiting, so a second caller gets
				// an Error reply instead of queuing behind the running operation.
				if (!await _installGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
				{
					await send(new IpcResponse(IpcResponseTypes.Error,
						Error: "Es läuft bereits eine Installation oder Prüfung. Bitte warte, bis sie abgeschlossen ist."))
						.ConfigureAwait(false);
					return;
				}
				Volatile.Write(ref _busy, 1);
				try
				{
					var result = await _diagnostics.RunToolAsync(request.Tool, stage =>
						send(new IpcResponse(IpcResponseTypes.Progress, stage)), cancellationToken).ConfigureAwait(false);
					await send(new IpcResponse(IpcResponseTypes.Result, ToolResult: result)).ConfigureAwait(false);
				}
				finally
				{
					// The flag is cleared before the gate is released, so 0 cannot overwrite the
					// busy state of a new operation that has just taken the gate.
					Volatile.Write(ref _busy, 0);
					_installGate.Release();
				}
				return;
		}

		if (request.Action is IpcActions.InstallVerifiedPackage or IpcActions.InstallWindowsUpdateDriver)
		{
			// Dünnes Netz unter der Plattform-Prüfung der App (ADR-0016): ein Fremdprozess am Dienst
			// ohne Pro-Lizensierung fährt die Installation nicht zum Laufen.
			var denied = _licenseGate == null
				? ProFeatures.LockedMessage(ProFeature.DriverInstall)
				: _licenseGate.CheckInstall(request.License);
			if (denied != null)
			{
				await send(new IpcResponse(IpcResponseTypes.Error, Error: denied)).ConfigureAwait(false);
				return;
			}
		}

		// Ping, status, minidumps and system tools have already returned here, so only the two
		// install kinds, restore and revert get past this check. Any other action is refused
		// before the gate is touched.
		if (request.Action is not (IpcActions.InstallVerifiedPackage or IpcActions.InstallWindowsUpdateDriver
			or IpcActions.RestoreDriverBackup or IpcActions.RevertInstallation))
		{
			await send(new IpcResponse(IpcResponseTypes.Error, Error: "Aktion ist nicht erlaubt."))
				.ConfigureAwait(false);
			return;
		}

		if (!await _installGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
		{
			await send(new IpcResponse(IpcResponseTypes.Error,
				Error: "Es läuft bereits eine Installation. Bitte warte, bis sie abgeschlossen ist."))
				.ConfigureAwait(false);
			return;
		}

		Volatile.Write(ref _busy, 1);
		try
		{
			// The default arm handles InstallVerifiedPackage, the only allowed action left after
			// the three named ones.
			InstallationResult result = request.Action switch
			{
				IpcActions.InstallWindowsUpdateDriver => await _windowsUpdatePipeline.RunAsync(
					request.WindowsUpdate, stage => send(new IpcResponse(IpcResponseTypes.Progress, stage)), cancellationToken)
					.ConfigureAwait(false),
				IpcActions.RestoreDriverBackup => await _restorePipeline.RestoreAsync(
					request.Restore, stage => send(new IpcResponse(IpcResponseTypes.Progress, stage)), cancellationToken)
					.ConfigureAwait(false),
				IpcActions.RevertInstallation => await _restorePipeline.RevertAsync(
					request.Revert, stage => send(new IpcResponse(IpcResponseTypes.Progress, stage)), cancellationToken)
					.ConfigureAwait(false),
				_ => await _pipeline.RunAsync(
					request.Install, stage => send(new IpcResponse(IpcResponseTypes.Progress, stage)), cancellationToken)
					.ConfigureAwait(false),
			};
			await send(new IpcResponse(IpcResponseTypes.Result, InstallResult: result)).ConfigureAwait(false);
		}
		finally
		{
			Volatile.Write(ref _busy, 0);
			_installGate.Release();
		}
	}

	/// <summary>
	/// Disposes only the semaphore; any request that reaches the gate afterwards throws
	/// ObjectDisposedException.
	/// </summary>
	public void Dispose() => _installGate.Dispose();
}
