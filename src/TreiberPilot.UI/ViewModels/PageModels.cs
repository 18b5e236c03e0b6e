/*
 * Wraps installation-history records and existing driver backups as list items for the restore
 * page, plus the options for the scan-schedule picker. Each item works out from the record or
 * backup and the currently detected driver whether its action is allowed, why not, and what will
 * happen. The actual revert or restore work, and whether the service can run at all, is handed
 * back to the owning RestoreViewModel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Backup;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;
using TreiberPilot.Diagnostics;
using TreiberPilot.Security;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Eine rückgängig machbare Installation in der Historie.</summary>
public sealed partial class RevertItemViewModel : ObservableObject
{
    /// <summary>
    /// The owning page performs the revert and reports whether the service is usable.
    /// </summary>
    private readonly RestoreViewModel _page;

    public RevertItemViewModel(InstallationRecord record, DriverEntry? current, RestoreViewModel page)
    {
        Record = record;
        Current = current;
        _page = page;
    }

    public InstallationRecord Record { get; }
    public DriverEntry? Current { get; }
    public string Name => Record.DeviceName;

    public string InstalledText
    {
        get
        {
            // A record whose source equals the page's restore marker came from replaying a backup,
            // not from a normal install.
            var source = Record.SourceName == RestoreViewModel.RestoreSource ? "Aus Sicherung eingespielt" : "Installiert";
            return $"{source}: Version {Record.InstalledVersion} · vorher {Record.OldVersion ?? "kein Treiber"} · {Record.Date.ToLocalTime():g}";
        }
    }

    public string SourceText => "Quelle: " + Record.SourceName;

    /// <summary>Warum Rückgängig nicht möglich ist – null wenn es möglich ist.</summary>
    public string? BlockedReason
    {
        get
        {
            // A device that is no longer detected or no longer present blocks the revert before
            // any version is compared.
            if (Current is null || !Current.Device.IsPresent)
            {
                return "Das Gerät ist zurzeit nicht angeschlossen.";
            }

            // Revert is allowed only while the active driver still matches the version recorded as
            // installed.
            return SameVersion(Current.Driver?.Version, Record.InstalledVersion)
                ? null
                : $"Inzwischen ist Version {Current.Driver?.Version ?? "–"} aktiv – Rückgängig ist nur für die von TreiberPilot installierte Version möglich.";
        }
    }

    public bool IsRevertible => BlockedReason is null;

    /// <summary>Was genau geschehen wird – direkt neben der Schaltfläche.</summary>
    public string PlanText => Record.BackupPath is null
        ? Record.OldVersion is null
            ? $"Version {Record.InstalledVersion} wird entfernt. Vorher hatte das Gerät keinen Treiber – danach ist das wieder so."
            : $"Version {Record.InstalledVersion} wird entfernt. Windows nutzt danach wieder seinen eigenen Treiber (vorher {Record.OldVersion})."
        : $"Der vorherige Treiber {Record.OldVersion ?? ""} wird aus der Sicherung des Dienstes eingespielt. Erst wenn er nachweislich aktiv ist, wird Version {Record.InstalledVersion} aus dem Treiberspeicher entfernt.";

    public StatusBadgeViewModel Badge => IsRevertible
        ? new StatusBadgeViewModel(nameof(StatusKind.Ok), "Rückgängig möglich")
        : new StatusBadgeViewModel(nameof(StatusKind.Neutral), "Nicht möglich");

    /// <summary>
    /// CanExecute combines the item's own check with the page's service availability.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRevert))]
    private Task RevertAsync() => _page.RevertAsync(this);

    private bool CanRevert() => IsRevertible && _page.CanRunService;

    /// <summary>
    /// Versions are compared numerically when both parse, so "1.02" equals "1.2"; otherwise,
    /// including null on both sides, a case-insensitive string comparison decides.
    /// </summary>
    private static bool SameVersion(string? a, string? b) =>
        Version.TryParse(a, out var x) && Version.TryParse(b, out var y) ? x == y : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Eine vorhandene Sicherung mit der Aktion „einspielen".</summary>
public sealed partial class RestoreBackupItemViewModel : ObservableObject
{
    private readonly RestoreViewModel _page;

    public RestoreBackupItemViewModel(ExistingBackupItemViewModel backup, DriverEntry? target, RestoreViewModel page)
    {
        Backup = backup;
        Target = target;
        _page = page;
    }

    public ExistingBackupItemViewModel Backup { get; }
    public DriverEntry? Target { get; }

    public string TargetText => Target is null
        ? "Kein passendes Gerät angeschlossen – die Sicherung kann hier nicht eingespielt werden."
        : "Für „" + Target.Device.DeviceName + "“ · aktuell aktiv: " + (Target.Driver?.Version ?? "kein Treiber");

    /// <summary>
    /// Yields false when there is no target or driver, or when either version fails to parse;
    /// unlike SameVersion there is no string fallback.
    /// </summary>
    public bool IsAlreadyActive =>
        Target?.Driver?.Version is { } current
        && Version.TryParse(current, out var a) && Version.TryParse(Backup.Entry.Manifest.Version, out var b)
        && a == b;

    /// <summary>
    /// No reason is given without a target, because TargetText already explains that case.
    /// </summary>
    public string? BlockedReason => Target is null ? null : IsAlreadyActive ? "Diese Version ist bereits aktiv." : null;
    public bool HasTarget => Target is not null;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreAsync() => _page.RestoreAsync(this);

    /// <summary>
    /// Needs a matching device, a version that is not already active, and a usable service.
    /// </summary>
    private bool CanRestore() => Target is not null && !IsAlreadyActive && _page.CanRunService;
}

/// <summary>Eintrag der Prüfrhythmus-Auswahl.</summary>
public sealed record ScheduleOption(ScanSchedule Value, string Label)
{
    /// <summary>
    /// Returning Label makes a bound list show the readable text instead of the record's default
    /// output.
    /// </summary>
    public override string ToString() => Label;
}
