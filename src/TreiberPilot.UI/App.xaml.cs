/*
 * Runs the WPF application's start and exit. Startup goes in order: data folders, file logging,
 * platform check, host build and start, database migration, settings, then license. With the
 * scheduler's background argument it does one maintenance run and may show a tray notice.
 * Otherwise it opens the main window and starts the license refresh, watchlist check and
 * scheduled-task sync without awaiting them. A named mutex, held while the main window has been
 * opened, lets later background runs skip themselves. Startup failures end the process with exit
 * code 1, 2 or 3, and OnExit releases the tray, the mutex, the host and the log.
 */
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Services;
using TreiberPilot.UI.Services;
using TreiberPilot.UI.ViewModels;
using TreiberPilot.UI.Views;
using TreiberPilot.Worker;

namespace TreiberPilot.UI;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Alleinig für das Hauptfenster gedacht.
    /// <para>
    /// Solange das Hauptfenster geöffnet wurde, hält diese App-Instanz den benannten
    /// Mutex; ein Wartungslauf erkennt daran, dass er sich überspringen kann. Freigegeben
    /// wird er beim Beenden der App.
    /// </para>
    /// </summary>
    public const string MainInstanceMutexName = "Local\\TreiberPilot.Main";

    /// <summary>
    /// Stays null until AppHost.Build succeeds; methods that use it with the null-forgiving
    /// operator are only reached after that point.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Stays null if the host cannot be built, which is why every use goes through the
    /// null-conditional operator and early failures log through the static Log instead.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger? _logger;
    /// <summary>
    /// Created on the first main-window show and disposed only in OnExit, so the name stays taken
    /// for the rest of the process's life.
    /// </summary>
    private Mutex? _mainInstance;
    /// <summary>
    /// Set only in background mode when a notice is shown; cleared again when the user opens the
    /// window from it.
    /// </summary>
    private TrayNotifier? _tray;

    /// <summary>
    /// The override is async void, so the outer try/catch is what stops a startup failure from
    /// escaping after an await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var paths = new AppPaths();
        try
        {
            paths.EnsureDirectoriesExist();
        }
        catch (Exception ex)
        {
            // No logger exists yet, so the message box is the only trace of this failure.
            ShowFatal("Die Datenverzeichnisse unter\n" + paths.Root + "\nkonnten nicht angelegt werden.\n\n" + ex.Message);
            Shutdown(1);
            return;
        }

        // Protokoll noch vor der Datenbank — dann landen auch Startfehler in der Datei.
        Log.Logger = LoggingSetup.CreateLogger(paths.LogsDirectory);
        // Registered after Log.Logger is assigned, so the global handlers write to the log file.
        RegisterGlobalExceptionHandlers();

        if (!PlatformRequirements.IsCurrentSystemSupported(out var reason))
        {
            Log.Error("Nicht unterstütztes System: {Reason}", reason);
            // The code relies on reason being set whenever the check returns false.
            ShowFatal(reason!);
            Shutdown(1);
            return;
        }

        try
        {
            _host = AppHost.Build(paths);
            _logger = _host.Services.GetRequiredService<ILogger<App>>();
            _logger.LogInformation("TreiberPilot startet ({Version}).",
                _host.Services.GetRequiredService<IAppInfo>().InformationalVersion);

            await _host.StartAsync();

            // Migration VOR allem anderen, was die Datenbank berührt.
            var initializer = _host.Services.GetRequiredService<IDatabaseInitializer>();
            // Task.Run keeps the migration off the UI thread; the await resumes on the UI thread
            // for the following steps.
            await Task.Run(() => initializer.InitializeAsync(CancellationToken.None));

            var settings = _host.Services.GetRequiredService<ISettingsService>();
            var current = await settings.LoadAsync(CancellationToken.None);
            LoggingSetup.SetDetailed(current.DetailedLogging);
            // The subscription stays for the process's lifetime, so later settings changes switch
            // the log detail level without a restart.
            settings.SettingsChanged += (_, s) => LoggingSetup.SetDetailed(s.DetailedLogging);

            var license = _host.Services.GetRequiredService<ILicenseService>();
            await Task.Run(() => license.LoadAsync(CancellationToken.None));
            _logger.LogInformation("Lizenz: {Status} ({Headline}).", license.Current.Status, license.Current.Headline);

            // The argument may appear anywhere among the arguments and matches case-insensitively.
            if (e.Args.Any(a => string.Equals(a, SchtasksMaintenanceScheduler.BackgroundArgument, StringComparison.OrdinalIgnoreCase)))
            {
                // In background mode the refresh is awaited before the maintenance run; in
                // interactive mode it is started only after the window is shown.
                await RefreshLicenseAsync(license);
                await RunBackgroundAsync(current.NotificationsEnabled);
            }
            else
            {
                await ShowMainWindowAsync<DashboardViewModel>();
                // Fire-and-forget: each of these helpers catches its own exceptions, so a failure
                // cannot break startup.
                _ = RefreshLicenseAsync(license);
                _ = CheckWatchlistIfDueAsync(_host.Services.GetRequiredService<IWatchlistService>());
                _ = SyncMaintenanceTaskAsync(_host.Services.GetRequiredService<IMaintenanceScheduleService>());
            }
        }
        catch (DatabaseCorruptedException ex)
        {
            Log.Fatal(ex, "Datenbank beschädigt.");
            ShowFatal(
                "Die TreiberPilot-Datenbank ist beschädigt und wurde zum Schutz Ihrer Daten NICHT verändert oder überschrieben.\n\n" +
                "Datei: " + ex.DatabasePath + "\n\n" +
                "Sie können die Datei sichern und anschließend umbenennen; beim nächsten Start wird dann eine neue, " +
                "leere Datenbank angelegt. Frühere automatische Sicherungen liegen unter:\n" + paths.DatabaseBackupsDirectory);
            // Exit codes: 2 for a corrupted database, 3 for a failed migration, 1 for every other
            // startup error.
            Shutdown(2);
        }
        catch (DatabaseMigrationException ex)
        {
            Log.Fatal(ex, "Datenbankmigration fehlgeschlagen.");
            // If there is no inner exception, the null message concatenates as an empty string.
            ShowFatal(
                "Die Datenbank konnte nicht aktualisiert werden. Die Änderung wurde zurückgerollt." +
                "\n\n" + ex.InnerException?.Message +
                (ex.BackupPath is null ? string.Empty : "\n\nSicherung vor der Migration:\n" + ex.BackupPath));
            Shutdown(3);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Start fehlgeschlagen.");
            ShowFatal("TreiberPilot konnte nicht gestartet werden.\n\n" + ex.Message +
                      "\n\nDetails stehen im Protokoll:\n" + paths.LogsDirectory);
            Shutdown(1);
        }
    }

    private async Task ShowMainWindowAsync<TViewModel>() where TViewModel : PageViewModel
    {
        // A visible window is only brought to the front; the navigation below still runs in both
        // branches, so opening again switches the page.
        if (MainWindow is MainWindow existing && existing.IsVisible)
        {
            existing.Activate();
        }
        else
        {
            // Der benannte Mutex zeigt Wartungsläufen, dass das Hauptfenster geöffnet ist.
            _mainInstance ??= new Mutex(false, MainInstanceMutexName);
            var window = _host!.Services.GetRequiredService<MainWindow>();
            MainWindow = window;
            // From here, closing the main window ends the process; before that, only the explicit
            // Shutdown calls end it.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            window.Activate();
        }

        await _host!.Services.GetRequiredService<INavigationService>().NavigateToAsync<TViewModel>();
    }

    /// <summary>
    /// Erneuert die Lizenz im Hintergrund; Fehler werden nur protokolliert.
    /// </summary>
    private async Task RefreshLicenseAsync(ILicenseService license)
    {
        // Without a license there is nothing to refresh, so no call is made.
        if (license.Current.Status == Core.Models.LicenseStatus.None)
        {
            return; // nichts zu erneuern
        }

        try
        {
            var result = await Task.Run(() => license.RefreshAsync(false, CancellationToken.None));
            _logger?.LogInformation("Lizenzprüfung: {Message}", result.Message);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Lizenz konnte nicht erneuert werden.");
        }
    }

    private async Task RunBackgroundAsync(bool notify)
    {
        // Ist das Hauptfenster bereits geöffnet, hält eine andere Instanz den benannten
        // Mutex — dann überspringt sich der Wartungslauf.
        if (Mutex.TryOpenExisting(MainInstanceMutexName, out var occupied))
        {
            // Only the mutex's existence matters, so the handle is released at once. A background
            // process never creates the mutex before this check, so a hit means another process in
            // the same session holds it.
            occupied.Dispose();
            _logger?.LogInformation("Wartungslauf übersprungen: TreiberPilot ist bereits geöffnet.");
            Shutdown();
            return;
        }

        Core.Models.MaintenanceRunResult result;
        try
        {
            var runner = _host!.Services.GetRequiredService<IMaintenanceRunner>();
            result = await Task.Run(() => runner.RunAsync(CancellationToken.None));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Wartungslauf fehlgeschlagen.");
            Shutdown();
            return;
        }

        // Describe returns null when the run produced nothing worth reporting.
        var notification = MaintenanceRunner.Describe(result);
        if (notification is null || !notify)
        {
            _logger?.LogInformation("Wartungslauf: keine Meldung ({Reason}).",
                notification is null ? "nichts Neues" : "Benachrichtigungen aus");
            Shutdown();
            return;
        }

        // The click callback discards the task; OpenFromTrayAsync handles its own errors.
        _tray = new TrayNotifier(() => _ = OpenFromTrayAsync());
        // Closing the tray icon ends the process.
        _tray.Closed += (_, _) => Shutdown();
        _tray.Show(notification.Title, notification.Text);

        // Nothing else to watch: exit after a while instead of lingering as a supervisor.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        // One-shot timer: after ten minutes the process ends unless the user has opened the main
        // window from the notice by then.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The pattern also matches when MainWindow is null.
            if (MainWindow is not { IsVisible: true })
            {
                Shutdown();
            }
        };
        timer.Start();
    }

    private async Task OpenFromTrayAsync()
    {
        // The tray is removed before the window opens, so the icon does not stay next to the
        // opened window.
        _tray?.Dispose();
        _tray = null;
        try
        {
            await ShowMainWindowAsync<DriverListViewModel>();
            // Like an interactive start, opening from the tray also syncs the scheduled task.
            _ = SyncMaintenanceTaskAsync(_host!.Services.GetRequiredService<IMaintenanceScheduleService>());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Hauptfenster konnte aus dem Infobereich nicht geöffnet werden.");
            // If the window cannot be opened, the process ends with code 1 rather than staying on
            // without a window or tray icon.
            Shutdown(exitCode: 1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Der Host/Log steht evtl. noch nicht — jede Schicht bleibt einzeln fehlertolerant.
        try
        {
            // Order: tray, mutex, then the host gets up to five seconds to stop, waited on
            // synchronously because OnExit cannot be async.
            _tray?.Dispose();
            _mainInstance?.Dispose();
            _host?.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Fehler beim Beenden.");
        }
        finally
        {
            // The finally block writes and flushes the last log entry even when releasing
            // resources throws.
            Log.Information("TreiberPilot beendet (Code {ExitCode}).", e.ApplicationExitCode);
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Only UI-thread exceptions can be handled and the app kept alive; AppDomain exceptions
        // are only logged, and unobserved task exceptions are marked observed.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Unbehandelte Ausnahme (AppDomain), Beenden: {Terminating}", args.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unbeobachtete Task-Ausnahme.");
            args.SetObserved();
        };
    }

    /// <summary>
    /// Protokolliert einen Fehler des UI-Threads und meldet ihn dem Nutzer.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // e.Handled is set below, so the app keeps running after the message box.
        Log.Error(e.Exception, "Unbehandelte Ausnahme im UI-Thread.");
        System.Windows.MessageBox.Show(
            "Es ist ein unerwarteter Fehler aufgetreten. Die Aktion wurde abgebrochen.\n\n" +
            e.Exception.Message + "\n\nDetails stehen im Protokoll.",
            "TreiberPilot – Fehler",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
        // Absichtlich behandelt: ein Fehler in einer Seite soll die App nicht beenden.
        e.Handled = true;
    }

    /// <summary>
    /// Static and without an owner window, so it works before the host or the main window exists.
    /// </summary>
    private static void ShowFatal(string message) =>
        System.Windows.MessageBox.Show(message, "TreiberPilot", MessageBoxButton.OK, MessageBoxImage.Error);

    private async Task SyncMaintenanceTaskAsync(IMaintenanceScheduleService schedule)
    {
        try
        {
            // Start is called before each sync, including the sync started when opening from the
            // tray.
            schedule.Start();
            var state = await Task.Run(() => schedule.SyncAsync(CancellationToken.None));
            _logger?.LogInformation("Geplante Aufgabe: {Message}", state.Message);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Geplante Aufgabe konnte nicht abgeglichen werden.");
        }
    }

    /// <summary>
    /// Erledigt eine fällige Watchlist-Prüfung beim Start. Einzeln fehlertolerant und
    /// protokolliert — ein Fehler hier kann den Start nie gefährden.
    /// </summary>
    private async Task CheckWatchlistIfDueAsync(IWatchlistService watchlist)
    {
        try
        {
            // A null result means no check was due, and nothing is logged.
            var result = await Task.Run(() => watchlist.CheckIfDueAsync(CancellationToken.None));
            if (result is not null)
            {
                _logger?.LogInformation("Watchlist beim Start geprüft: {New} neue Treiber.", result.NewUpdates.Count);
            }
        }
        catch (TreiberPilotException ex)
        {
            // A TreiberPilotException is logged as a skip at information level, without the stack
            // trace; any other exception is logged as a warning.
            _logger?.LogInformation("Watchlist-Prüfung beim Start übersprungen: {Reason}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Watchlist-Prüfung beim Start fehlgeschlagen.");
        }
    }
}
