/*
 * Drives the maintenance runner, the schedule service and the scheduled-task scheduler the way the
 * app calls them, on a host whose licence stays free. The free-licence tests load the licence
 * first, then run or sync, and check that nothing is scanned, no history is written and an
 * existing task is deleted. Saving settings must make a started schedule service resync. The
 * scheduler test reads a task back from the task file and checks that applying the same interval
 * keeps it, while a new interval replaces it.
 */
using Microsoft.Extensions.DependencyInjection;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;
using TreiberPilot.Licensing;
using TreiberPilot.Stubs;
using TreiberPilot.Worker;
using Task = System.Threading.Tasks.Task;

namespace TreiberPilot.Tests;

/// <summary>
/// The maintenance task and the background run as App drives them, composed as AppHost composes
/// them, with schtasks.exe played by the stand-in over the machine folder.
/// </summary>
[Collection("Machine")]
public sealed class MaintenanceTests
{
    /// <summary>
    /// The current process path in double quotes; the scheduler's registered command is compared
    /// against this exact string, so the quoting must match what it writes.
    /// </summary>
    private static readonly string Program = "\"" + Environment.ProcessPath + "\"";

    [Fact]
    public async Task BackgroundRunOnTheFreeLicenceScansNothingAndShowsNoNote()
    {
        using var host = FreeLicenceHost();
        await host.InitializedAsync();
        var license = host.Get<ILicenseService>();

        // App.RefreshLicenseAsync refreshes nothing on the free licence (status None); then App.RunBackgroundAsync.
        await license.LoadAsync(CancellationToken.None);
        // The runner reports a skip rather than throwing; Describe gives null for such a result,
        // so no note is shown, and no scan reaches the history.
        var result = await host.Get<IMaintenanceRunner>().RunAsync(CancellationToken.None);

        Assert.Equal(LicenseStatus.None, license.Current.Status);
        Assert.Equal(ProFeatures.LockedMessage(ProFeature.ScheduledMaintenance), result.SkippedReason);
        Assert.Null(result.Scan);
        Assert.Null(MaintenanceRunner.Describe(result));
        Assert.Empty(await host.Get<IScanHistoryRepository>().GetRecentAsync(1, CancellationToken.None));
    }

    [Fact]
    public async Task SyncOnTheFreeLicenceRemovesAnEarlierTaskAndAnswersLocked()
    {
        using var host = FreeLicenceHost();
        await host.InitializedAsync();
        // Left from a time with Pro: the weekly task the default settings would plan.
        host.Machine.Write(SchtasksStandIn.File, new[]
        {
            new SchtasksStandIn.ScheduledTask(SchtasksMaintenanceScheduler.TaskName, Program, "--background", 7, new DateTime(2025, 1, 6, 9, 0, 0)),
        });
        // The licence is loaded before the schedule service is started and synced, in the same
        // order as App.
        await host.Get<ILicenseService>().LoadAsync(CancellationToken.None);
        var schedule = host.Get<IMaintenanceScheduleService>();

        // App.SyncMaintenanceTaskAsync.
        schedule.Start();
        // Sync deletes the earlier task: the state reports it as not registered with no interval,
        // adds a sentence telling the user to start scans manually, and is kept as LastState.
        var state = await schedule.SyncAsync(CancellationToken.None);

        Assert.Equal(new MaintenanceTaskState(true, false, null,
            ProFeatures.LockedMessage(ProFeature.ScheduledMaintenance) + " Bis dahin startest du Scans selbst."), state);
        Assert.Same(state, schedule.LastState);
        Assert.Empty(host.Machine.Read<List<SchtasksStandIn.ScheduledTask>>(SchtasksStandIn.File)!);
    }

    [Fact]
    public async Task SavedSettingsResyncTheTask()
    {
        using var host = FreeLicenceHost();
        await host.InitializedAsync();
        await host.Get<ILicenseService>().LoadAsync(CancellationToken.None);
        var schedule = host.Get<IMaintenanceScheduleService>();
        schedule.Start();
        var synced = new TaskCompletionSource<MaintenanceTaskState>();
        // The handler is attached before SaveAsync so a change raised while saving is not missed;
        // TrySetResult keeps later events from throwing once the first one has set the result.
        schedule.StateChanged += (_, state) => synced.TrySetResult(state);

        // SettingsViewModel.SaveAsync: the page saves, the started schedule service follows.
        await host.Get<ISettingsService>().SaveAsync(AppSettings.Default with { ScanSchedule = ScanSchedule.Daily }, CancellationToken.None);

        // WaitAsync throws TimeoutException after 30 seconds, so a save that never triggers a
        // resync fails instead of hanging; on the free licence the resync still ends unregistered.
        var state = await synced.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(state.IsRegistered);
        Assert.Same(state, schedule.LastState);
    }

    [Fact]
    public async Task ExistingTaskIsReadBackAndKeptUntilItsIntervalChanges()
    {
        // A host without licensing, so the scheduler is tested on its own against the task file.
        using var host = new TestHost(withWindowsStandIns: true);
        var since = new DateTime(2025, 1, 6, 9, 0, 0);
        host.Machine.Write(SchtasksStandIn.File, new[]
        {
            new SchtasksStandIn.ScheduledTask(SchtasksMaintenanceScheduler.TaskName, Program, "--background", 7, since),
        });
        var scheduler = host.Get<IMaintenanceScheduler>();
        // Reads the task file fresh on each call, so each use sees the task list as it is at that
        // moment.
        List<SchtasksStandIn.ScheduledTask> Tasks() => host.Machine.Read<List<SchtasksStandIn.ScheduledTask>>(SchtasksStandIn.File)!;

        var read = await scheduler.GetStateAsync(CancellationToken.None);
        // Applying the interval already registered (7 days) keeps the task, so its start boundary
        // stays unchanged.
        var same = await scheduler.ApplyAsync(7, CancellationToken.None);
        var kept = Tasks().Single();
        // A different interval (1 day) replaces the task: it gets a new start boundary, the quoted
        // program, the --background argument and the LIMITED run level.
        var daily = await scheduler.ApplyAsync(1, CancellationToken.None);

        var weekly = new MaintenanceTaskState(true, true, 7, "Die automatische Wartung läuft alle 7 Tage im Hintergrund.");
        Assert.Equal(weekly, read);
        Assert.Equal(weekly, same);
        Assert.Equal(since, kept.StartBoundary);
        Assert.Equal(new MaintenanceTaskState(true, true, 1, "Die automatische Wartung läuft täglich im Hintergrund."), daily);
        var task = Tasks().Single();
        Assert.Equal((Program, "--background", 1, "LIMITED"), (task.Command, task.Arguments, task.DaysInterval, task.RunLevel));
        Assert.NotEqual(since, task.StartBoundary);
    }

    /// <summary>The parts as AppHost registers them, the licensing part on the free licence.</summary>
    private static TestHost FreeLicenceHost() => new(services =>
    {
        services.AddSingleton<IAppInfo, TestAppInfo>();
        services.AddTreiberPilotLicensing();
    }, withWindowsStandIns: true);

    private sealed class TestAppInfo : IAppInfo
    {
        public string Version => "1.0.0";

        public string InformationalVersion => "1.0.0-test";

        public bool IsDevelopmentBuild => true;
    }
}
