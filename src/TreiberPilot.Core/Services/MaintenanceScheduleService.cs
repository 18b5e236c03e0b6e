using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Services;

/// <summary>
/// Verbindet die Programmeinstellungen mit der geplanten Windows-Aufgabe
/// (<see cref="IMaintenanceScheduler"/>): sie prüft, wie viele Geräte beobachtet werden, leitet daraus den
/// Rhythmus ab und setzt die Aufgabe entsprechend.
/// </summary>
/// <remarks>
/// Nach <see cref="Start"/> lösen Änderungen an Einstellungen, Watchlist und Lizenz einen erneuten Abgleich
/// aus; Fehler dabei werden nur protokolliert.
/// </remarks>
public sealed class MaintenanceScheduleService : IMaintenanceScheduleService
{
    private readonly IMaintenanceScheduler _scheduler;
    private readonly ISettingsService _settings;
    private readonly IWatchlistService _watchlist;
    private readonly ILogger<MaintenanceScheduleService> _logger;
    /// <summary>
    /// The gate makes SyncAsync calls run one at a time, so one call's ApplyAsync and state update
    /// never overlap another's.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Ohne Pro-Freischaltung ist die Zeitplanung gesperrt. Bei <see langword="null"/> findet keine
    /// Lizenzprüfung statt, und die Aufgabe wird immer nach den Einstellungen geplant.
    /// </summary>
    private readonly ILicenseService? _license;

    private bool _started;

    public MaintenanceScheduleService(IMaintenanceScheduler scheduler, ISettingsService settings,
        IWatchlistService watchlist, ILogger<MaintenanceScheduleService> logger, ILicenseService? license = null)
    {
        _license = license;
        _scheduler = scheduler;
        _settings = settings;
        _watchlist = watchlist;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler<MaintenanceTaskState>? StateChanged;

    /// <inheritdoc />
    public MaintenanceTaskState? LastState { get; private set; }

    /// <inheritdoc />
    public async Task<MaintenanceTaskState> SyncAsync(CancellationToken cancellationToken)
    {
        // The wait stays outside the try. A cancelled wait then never reaches Release for a slot
        // it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
            var watched = (await _watchlist.GetAsync(cancellationToken).ConfigureAwait(false)).Count;
            // A missing licence service counts as licensed.
            var licensed = _license is null || _license.IsEnabled(ProFeature.ScheduledMaintenance);

            // Ohne Freischaltung wird keine Aufgabe geplant; die Einstellungen bleiben erhalten, sodass die
            // Planung mit dem Schlüssel von allein zurückkehrt.
            var planned = MaintenanceRunner.PlanDays(settings, watched);
            // When unlicensed, null is passed, the same value as when the settings plan nothing.
            var state = await _scheduler.ApplyAsync(licensed ? planned : null,
                cancellationToken).ConfigureAwait(false);
            // The locked message replaces the scheduler's message only when the settings would
            // plan a task and the platform supports one.
            if (!licensed && planned is not null && state.IsSupported)
            {
                state = state with
                {
                    Message = ProFeatures.LockedMessage(ProFeature.ScheduledMaintenance)
                              + " Bis dahin startest du Scans selbst.",
                };
            }

            LastState = state;
            // The event is raised inside the gate. Handlers run before the next sync can start.
            StateChanged?.Invoke(this, state);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Start()
    {
        if (_started)
        {
            return;
        }

        // Calling Start again does nothing, so the handlers are subscribed only once. They are
        // never removed.
        _started = true;

        // Änderungen an Einstellungen, Watchlist oder Lizenz gleichen die Aufgabe sofort neu ab.
        _settings.SettingsChanged += (_, _) => _ = SyncSafeAsync();
        // Discarding the task is acceptable only because SyncSafeAsync catches every exception.
        _watchlist.Changed += (_, _) => _ = SyncSafeAsync();
        if (_license is not null)
        {
            _license.Changed += (_, _) => _ = SyncSafeAsync();
        }
    }

    private async Task SyncSafeAsync()
    {
        try
        {
            // No caller can cancel a background sync, so it uses CancellationToken.None.
            await SyncAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Ein fehlgeschlagener Abgleich im Hintergrund wird nur protokolliert.
            _logger.LogWarning(ex, "Geplante Aufgabe konnte nicht abgeglichen werden.");
        }
    }
}
