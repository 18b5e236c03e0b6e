using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Ein Scan-Ergebnis mit Handlungsmöglichkeit: herunterladen und prüfen, dann installieren.</summary>
/// <remarks>
/// Solange noch kein Paket da ist, lädt „Herunterladen" das Paket, lässt es prüfen und gibt es erst
/// dann frei (<see cref="DownloadAsync"/>). Zu sehen sind die Prüfpunkte (<see cref="Checks"/>).
///
/// Mit einem freigegebenen Paket installiert <see cref="InstallCommand"/> über den
/// Installationsdienst (<see cref="InstallAsync"/>). Bei einem Angebot über Windows Update
/// (<see cref="IsWindowsUpdateInstall"/>) holt Windows das Paket selbst.
/// </remarks>
public sealed partial class ScanFindingItemViewModel : ObservableObject, IDisposable
{
    /// <summary>Hinweis, solange der Installationsdienst noch nicht eingerichtet ist.</summary>
    public const string ServiceMissingText =
        "Noch nicht verfügbar – der Installationsdienst ist nicht installiert. "
        + "Installiere TreiberPilot mit dem Setup.";

    private readonly IDriverDownloadService? downloads;
    private readonly IDialogService? dialogs;
    private readonly string downloadsDirectory;
    private readonly IInstallHost? host;
    /// <summary>
    /// This is non-null only while a download runs.
    /// </summary>
    private CancellationTokenSource? downloadCts;

    /// <summary>
    /// Without a host there is no installer, so installing always reports as unavailable.
    /// </summary>
    public ScanFindingItemViewModel(
        ScanFinding finding,
        IDriverDownloadService? downloads = null, IDialogService? dialogs = null,
        string? downloadsDirectory = null)
        : this(finding, downloads, dialogs, downloadsDirectory, host: null)
    {
    }

    internal ScanFindingItemViewModel(
        ScanFinding finding,
        IDriverDownloadService? downloads, IDialogService? dialogs,
        string? downloadsDirectory, IInstallHost? host)
    {
        ArgumentNullException.ThrowIfNull(finding);
        Finding = finding;
        Device = new DeviceItemViewModel(finding.Device);
        this.downloads = downloads;
        this.dialogs = dialogs;
        this.host = host;
        // A null directory becomes empty text and is shown that way as the target in the download
        // dialog.
        this.downloadsDirectory = downloadsDirectory ?? "";

        // This is computed once and never recomputed. The order decides the text: no offer, then
        // no download service, then the host's lock reason, then the service's own reason.
        DownloadUnavailableReason = finding.Candidate is null
            ? "Kein Angebot vorhanden."
            : downloads is null
                ? "Download noch nicht verfügbar."
                : host?.ProLockReason ?? downloads.GetUnavailableReason(finding.Candidate);

        // Der Windows-Update-Weg braucht kein Paket – den Dienstzustand daher gleich abfragen.
        if (IsWindowsUpdateInstall && host?.Installer is not null)
        {
            // This is not awaited. The task is kept in ServiceStateCheck so the caller can await
            // the first state query.
            ServiceStateCheck = RefreshServiceStateAsync();
        }
    }

    /// <summary>Die zuletzt gestartete Abfrage des Dienstzustands.</summary>
    public Task ServiceStateCheck { get; private set; } = Task.CompletedTask;

    public ScanFinding Finding { get; }
    public DeviceItemViewModel Device { get; }
    public string Name => Device.Name;
    public string ClassName => Device.ClassName;

    /// <summary>Das Angebot kommt über Windows Update – dann holt Windows das Paket selbst.</summary>
    public bool IsWindowsUpdateInstall => Finding.Candidate?.InstallsViaWindowsUpdate == true;

    // ── Download / Verifizierung ──────────────────────────────────────

    /// <summary>Begründung, das Paket gerade nicht laden zu können (Anzeigetext), sonst null.</summary>
    public string? DownloadUnavailableReason { get; }

    /// <summary>„Herunterladen" darf aktiv werden.</summary>
    public bool CanOfferDownload => DownloadUnavailableReason is null;

    /// <summary>Ein Download – und damit eine Verifizierung – läuft.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    public partial bool IsDownloading { get; set; }

    /// <summary>Fortschritt in Prozent.</summary>
    [ObservableProperty] public partial double DownloadProgressValue { get; set; }

    /// <summary>Aktueller Schritt, in einer Zeile über dem Verlauf.</summary>
    [ObservableProperty] public partial string DownloadStatusText { get; set; } = "";

    /// <summary>Ergebnis des Downloads in einem Satz; null, solange noch keiner lief.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDownloadResult))]
    public partial string? DownloadResultText { get; set; }

    /// <summary>Art des Ergebnisses: Ok/Check/Neutral/Problem.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DownloadResultBadge))]
    public partial string DownloadResultKind { get; set; } = "Neutral";

    /// <summary>Status-Chip zum Download-Ergebnis.</summary>
    public StatusBadgeViewModel DownloadResultBadge => new(
        DownloadResultKind,
        DownloadResultKind switch
        {
            "Ok" => "Freigegeben",
            "Check" => "Mit Hinweis",
            "Problem" => "Blockiert",
            _ => "Abgebrochen",
        });

    /// <summary>Es gibt ein Ergebnis zum Anzeigen.</summary>
    public bool HasDownloadResult => DownloadResultText is not null;

    /// <summary>Prüfpunkte des letzten Downloads – auch die fehlgeschlagenen.</summary>
    public ObservableCollection<PackageCheckItemViewModel> Checks { get; } = [];

    /// <summary>
    /// Vollständiger Weg des geprüften und freigegebenen Pakets, sonst null. Erst dieser Weg macht
    /// die Installation eines heruntergeladenen Pakets möglich.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPackage))]
    [NotifyPropertyChangedFor(nameof(InstallUnavailableReason))]
    [NotifyPropertyChangedFor(nameof(CanOfferInstall))]
    [NotifyCanExecuteChangedFor(nameof(OpenPackageFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    public partial string? PackagePath { get; set; }

    partial void OnPackagePathChanged(string? value)
    {
        // Only a newly set path triggers a query. The reset to null at the start of a download
        // does not.
        if (value is not null)
        {
            ServiceStateCheck = RefreshServiceStateAsync();
        }
    }

    /// <summary>Zuletzt gemeldeter Zustand des Installationsdienstes.</summary>
    private InstallationServiceState serviceState;

    /// <summary>
    /// Vom Dienst gemeldete Version, die nach der Installation auf dem Gerät aktiv ist; null, wenn
    /// keine gemeldet wurde.
    /// </summary>
    private string? installedVersionAfter;

    /// <summary>Fragt den Zustand des Installationsdienstes ab und aktualisiert die Installationsfreigabe.</summary>
    internal async Task RefreshServiceStateAsync()
    {
        // Without an installer, serviceState keeps its default value. InstallUnavailableReason
        // then stops at its first check anyway.
        var installer = host?.Installer;
        if (installer is null)
        {
            return;
        }

        try
        {
            // This query is not cancellable. Any exception maps to Unknown, and Unknown does not
            // block installing, because only NotInstalled is treated as missing.
            serviceState = await installer.GetServiceStateAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            serviceState = InstallationServiceState.Unknown;
        }

        // serviceState is a plain field, so the dependent properties and the command are refreshed
        // here explicitly.
        OnPropertyChanged(nameof(InstallUnavailableReason));
        OnPropertyChanged(nameof(CanOfferInstall));
        InstallCommand.NotifyCanExecuteChanged();
    }

    // ── Installation ──────────────────────────────────────────────────

    /// <summary>Begründung, warum gerade nicht installiert werden kann (Anzeigetext), sonst null.</summary>
    public string? InstallUnavailableReason
    {
        get
        {
            // The order matters: missing installation support comes first, then a missing offer,
            // then the host's lock, and the package state last.
            if (host?.Installer is null)
            {
                return "Noch nicht verfügbar – die Installation ist hier nicht eingerichtet.";
            }

            if (Finding.Candidate is null)
            {
                return "Kein Angebot vorhanden.";
            }

            if (host.ProLockReason is { } lockReason)
            {
                return lockReason;
            }

            if (IsWindowsUpdateInstall)
            {
                // The Windows Update route needs no package, so the package checks below are
                // skipped. Only a reported NotInstalled blocks it.
                return serviceState == InstallationServiceState.NotInstalled ? ServiceMissingText : null;
            }

            // This separates "no download possible" from "not downloaded yet", so the text tells
            // the user whether downloading helps.
            if (PackagePath is null && !CanOfferDownload)
            {
                return "Noch nicht verfügbar – ohne geprüften Download kann TreiberPilot nicht installieren.";
            }

            if (PackagePath is null)
            {
                return "Erst herunterladen und prüfen – installiert wird nur ein freigegebenes Paket.";
            }

            // With a released package, only a service reported as not installed still blocks
            // installing.
            return serviceState == InstallationServiceState.NotInstalled ? ServiceMissingText : null;
        }
    }

    /// <summary>„Installieren" darf aktiv werden.</summary>
    public bool CanOfferInstall => InstallUnavailableReason is null;

    /// <summary>Tooltip des Installations-Buttons.</summary>
    public string InstallToolTip => IsWindowsUpdateInstall
        ? "Lässt den Treiber über Windows Update installieren – nach deiner Bestätigung, mit Sicherung des bisherigen Treibers."
        : "Installiert das geprüfte Paket über den abgesicherten Installationsdienst – nach deiner Bestätigung, mit Sicherung des bisherigen Treibers.";

    /// <summary>Eine Installation läuft.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    public partial bool IsInstalling { get; set; }

    /// <summary>Aktueller Installationsschritt.</summary>
    [ObservableProperty] public partial string InstallStatusText { get; set; } = "";

    /// <summary>Ergebnis der Installation in einem Satz; null, solange noch keine lief.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasInstallResult))]
    public partial string? InstallResultMessage { get; set; }

    /// <summary>Ausgang der letzten Installation.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(InstallResultBadge))]
    public partial OperationOutcome InstallOutcome { get; set; } = OperationOutcome.Cancelled;

    /// <summary>Status-Chip zum Installationsergebnis.</summary>
    public StatusBadgeViewModel InstallResultBadge =>
        new(InstallResultText.Kind(InstallOutcome), InstallResultText.Label(InstallOutcome));

    /// <summary>Es gibt ein Installationsergebnis zum Anzeigen.</summary>
    public bool HasInstallResult => InstallResultMessage is not null;

    /// <summary>Weitere Angaben zum Installationsergebnis, je eine Zeile.</summary>
    public ObservableCollection<string> InstallDetails { get; } = [];

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // Der WU-Weg hat kein Paket auf der Platte – Windows zieht es selbst.
        string? packagePath = IsWindowsUpdateInstall ? "" : PackagePath;
        var installer = host?.Installer;
        // The CanExecute rules already cover most of this. Without a dialog service no
        // confirmation can be asked, so nothing happens.
        if (installer is null || dialogs is null || packagePath is null
            || Finding.Candidate is not { } candidate)
        {
            return;
        }

        string replaceClause = IsWindowsUpdateInstall
            ? "Windows Update lädt den Treiber von Microsoft und prüft ihn selbst. " +
              "Vorher fragt der Installationsdienst Windows Update erneut nach genau diesem Treiber, " +
              "sichert den bisherigen Treiber und versucht, einen Wiederherstellungspunkt anzulegen. "
            : "Vorher prüft der Installationsdienst das Paket erneut, sichert den bisherigen Treiber " +
              "und versucht, einen Wiederherstellungspunkt anzulegen. ";
        // The update title line is added only on the Windows Update route and only when the title
        // is non-empty.
        string updateInfo = IsWindowsUpdateInstall && candidate.Title is { Length: > 0 } t
            ? $"Update: {t}\n"
            : "";
        string message =
            $"TreiberPilot installiert den Treiber {OfferedVersion} für „{Name}“.\n\n" +
            $"Installiert: {InstalledVersion}\n" +
            $"Neu: {OfferedVersion}\n" +
            $"Quelle: {candidate.Source}\n" +
            $"{updateInfo}\n" +
            replaceClause +
            "Windows kann den Treiber auch für weitere gleiche Geräte in diesem PC übernehmen.\n\n" +
            "Während der Installation kann das Gerät kurz ausfallen, bei Grafikkarten flackert das Bild. " +
            "Der PC wird nicht automatisch neu gestartet.\n\nJetzt installieren?";
        // Declining leaves every previous result and detail untouched, because nothing was reset
        // yet.
        if (!dialogs.Confirm("Treiber installieren", message))
        {
            return;
        }

        // The earlier result is cleared so HasInstallResult is false while this run is in
        // progress.
        InstallResultMessage = null;
        InstallDetails.Clear();
        InstallStatusText = "Installation wird vorbereitet …";
        IsInstalling = true;
        // The host is told only after the user has confirmed. host is non-null here because
        // installer was taken from it.
        host!.InstallationStarted();

        InstallationResult result;
        try
        {
            // Progress<T> posts to the context captured at construction, so stage texts reach the
            // UI thread when the command runs there.
            var progress = new Progress<string>(stage => InstallStatusText = stage);
            result = await installer.InstallAsync(
                new InstallationRequest(
                    packagePath,
                    Finding.Device.DeviceInstanceId,
                    Name,
                    candidate),
                progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a Failed result, so the result display and the host
            // notification still run.
            result = new InstallationResult(
                OperationOutcome.Failed, null, RestartRequirement.Unknown,
                TreiberPilot.Core.Enums.DeviceStatus.Unknown, null,
                "Die Installation konnte nicht ausgeführt werden: " + ex.Message);
        }
        finally
        {
            // The busy state is cleared before the result is shown, whatever the outcome.
            IsInstalling = false;
            InstallStatusText = "";
        }

        ShowInstallResult(result);
        // The host is told only after the row shows the result. Exceptions from it are not caught
        // here.
        await host.InstallationFinishedAsync(this, result);
    }

    /// <summary>
    /// After a successful install the command stays disabled for this row. A failed or cancelled
    /// result allows another attempt. A running download also blocks installing.
    /// </summary>
    private bool CanInstall() =>
        CanOfferInstall && !IsInstalling && !IsDownloading
        && (!HasInstallResult || InstallOutcome != OperationOutcome.Succeeded);

    /// <summary>Übernimmt das Installationsergebnis in die Anzeige.</summary>
    private void ShowInstallResult(InstallationResult result)
    {
        // This must be set before the notifications below, because InstalledVersion reads it once
        // IsInstalledNow turns true.
        installedVersionAfter = result.InstalledVersion;
        InstallOutcome = result.Outcome;
        InstallResultMessage = result.Message;
        // These computed properties depend on InstallOutcome and InstallResultMessage but are not
        // wired through NotifyPropertyChangedFor, so each one is raised here by hand.
        foreach (string name in new[]
        {
            nameof(IsInstalledNow), nameof(ShowOfferComparison),
            nameof(StatusLabel), nameof(ScanKind), nameof(Explanation), nameof(InstalledVersion),
        })
        {
            OnPropertyChanged(name);
        }

        if (result.InstalledVersion is { Length: > 0 } installedVersion)
        {
            InstallDetails.Add("Aktive Version jetzt: " + installedVersion);
        }

        if (result.Restart == RestartRequirement.Required)
        {
            InstallDetails.Add("Windows fordert einen Neustart an. TreiberPilot startet nicht selbst neu.");
        }

        // Missing or empty backup and restore-point messages are skipped.
        foreach (string? line in new[] { result.BackupMessage, result.RestorePointMessage })
        {
            if (line is { Length: > 0 })
            {
                InstallDetails.Add(line);
            }
        }

        if (result.LogPath is { Length: > 0 } logPath)
        {
            InstallDetails.Add("Protokoll: " + logPath);
        }

        // InstallOutcome has no NotifyCanExecuteChangedFor, yet CanInstall reads it. Without this
        // call the button would stay enabled after a successful install.
        InstallCommand.NotifyCanExecuteChanged();
    }

    public bool HasPackage => PackagePath is not null;

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // An offer without a DownloadUri cannot be downloaded, so the command does nothing.
        if (downloads is null || dialogs is null || Finding.Candidate is not { DownloadUri: { } uri } candidate)
        {
            return;
        }

        // When the size is unknown beforehand, the dialog says it will be determined during the
        // download.
        string size = candidate.DownloadSizeBytes is { } bytes ? "ca. " + FormatSize(bytes) : "wird beim Download ermittelt";
        string message =
            $"TreiberPilot lädt den Treiber {OfferedVersion} für „{Name}“ herunter und prüft ihn.\n\n" +
            $"Quelle: {candidate.Source} ({uri.Host})\nGröße: {size}\nZiel: {downloadsDirectory}\n\n" +
            "Geprüft werden Herkunft, digitale Signatur, Treiberkatalog, Version und ob das Paket " +
            "zu deinem Gerät passt. Das Paket wird dabei weder ausgeführt noch installiert. " +
            "Besteht es die Prüfung nicht, wird es sofort gelöscht.\n\nJetzt herunterladen?";
        if (!dialogs.Confirm("Treiber herunterladen und prüfen", message))
        {
            return;
        }

        Checks.Clear();
        DownloadResultText = null;
        // A previously released package is withdrawn first, so nothing stale can be installed
        // while the new download runs or after it fails.
        PackagePath = null;
        DownloadProgressValue = 0;
        DownloadStatusText = "Verbindung wird aufgebaut …";
        IsDownloading = true;
        // A new source is created for each download. It is non-null only while the download runs,
        // for CancelDownload and Dispose.
        downloadCts = new CancellationTokenSource();

        try
        {
            var progress = new Progress<DownloadProgress>(p =>
            {
                // An unknown fraction shows as 0, and the value is clamped to 0–100. For example,
                // a Fraction of 0.37 gives 37.
                DownloadProgressValue = Math.Clamp((p.Fraction ?? 0) * 100, 0, 100);
                // Byte counts are appended only when the total is known and the stage text starts
                // with "Wird heruntergeladen".
                DownloadStatusText = p.TotalBytes is { } total
                    && p.Stage.StartsWith("Wird heruntergeladen", StringComparison.Ordinal)
                    ? $"{p.Stage} {FormatSize(p.BytesReceived)} von {FormatSize(total)}"
                    : p.Stage;
            });
            // Exceptions from the download service are not caught here. ShowResult is then
            // skipped, but the finally block still resets the state.
            ShowResult(await downloads.DownloadAsync(candidate, Finding.Device, progress, downloadCts.Token));
        }
        finally
        {
            // The source is disposed and cleared, so CancelDownload and Dispose after this point
            // do nothing.
            IsDownloading = false;
            downloadCts.Dispose();
            downloadCts = null;
        }
    }

    /// <summary>
    /// An existing package does not block a new download. Starting one withdraws the old package.
    /// </summary>
    private bool CanDownload() => CanOfferDownload && !IsDownloading && !IsInstalling;

    /// <summary>
    /// The cancel command is enabled only while IsDownloading is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDownloading))]
    private void CancelDownload() => downloadCts?.Cancel();

    [RelayCommand(CanExecute = nameof(HasPackage))]
    private void OpenPackageFolder()
    {
        // Path.GetDirectoryName returns null for a root path. In that case, or without a dialog
        // service, no folder is opened.
        if (PackagePath is { } path && Path.GetDirectoryName(path) is { } dir)
        {
            dialogs?.OpenFolder(dir);
        }
    }

    private void ShowResult(DownloadResult result)
    {
        // Checks are listed on every outcome, failed ones included. A missing verification adds
        // none.
        foreach (PackageCheck check in result.Verification?.Checks ?? [])
        {
            Checks.Add(new PackageCheckItemViewModel(check));
        }

        switch (result.Outcome)
        {
            case OperationOutcome.Succeeded:
                // PackagePath is set only on Success. On every other outcome it stays null from
                // the reset before the download.
                PackagePath = result.PackagePath;
                // The count picks the wording. One warning gives "1 Hinweis", three give "3
                // Hinweisen", and none gives the "Ok" badge.
                int warnings = Checks.Count(c => c.Check.State == PackageCheckState.Warning);
                DownloadResultKind = warnings == 0 ? "Ok" : "Check";
                DownloadResultText = warnings == 0
                    ? "Geprüft und freigegeben – das Paket liegt bereit und kann installiert werden."
                    : $"Geprüft und freigegeben, mit {warnings} {(warnings == 1 ? "Hinweis" : "Hinweisen")} – " +
                      "das Paket liegt bereit und kann installiert werden.";
                break;
            case OperationOutcome.Cancelled:
                DownloadResultKind = "Neutral";
                DownloadResultText = "Download abgebrochen. Beim nächsten Versuch wird an derselben " +
                                     "Stelle weitergeladen.";
                break;
            default:
                DownloadResultKind = "Problem";
                // A failure without a message from the service gets a generic text.
                DownloadResultText = result.ErrorMessage ?? "Der Download ist fehlgeschlagen.";
                break;
        }

        DownloadStatusText = "";
    }

    /// <summary>Größe in ganzen Megabyte, ab einem Gigabyte in Gigabyte mit einer Nachkommastelle.</summary>
    public static string FormatSize(long bytes) => bytes < 1024L * 1024 * 1024
        ? string.Create(CultureInfo.CurrentCulture, $"{bytes / (double)(1024 * 1024):0} MB")
        : string.Create(CultureInfo.CurrentCulture, $"{bytes / (double)(1024L * 1024 * 1024):0.0} GB");

    /// <summary>Laufenden Download/Verifizierung abbrechen, z. B. beim Schließen des Scanfensters.</summary>
    public void Dispose() => downloadCts?.Cancel();

    // ── Install-Status ────────────────────────────────────────────────

    /// <summary>Für die Zeile: die Installation war erfolgreich.</summary>
    public bool IsInstalledNow => HasInstallResult && InstallOutcome == OperationOutcome.Succeeded;

    /// <summary>Für die Zeile: Vergleich von installierter und angebotener Version anzeigen.</summary>
    public bool ShowOfferComparison => !IsInstalledNow;

    /// <summary>Für die Zeile: Statusbezeichnung.</summary>
    public string StatusLabel => IsInstalledNow
        ? "Installiert"
        : ScanStatusText.Label(Finding.Status);

    /// <summary>Für die Zeile: Art des Status für die Darstellung.</summary>
    public string ScanKind => IsInstalledNow ? "Ok" : ScanStatusText.Kind(Finding.Status);

    /// <summary>Für die Zeile: Erklärung zum Befund, nach erfolgreicher Installation ein Hinweis auf einen neuen Scan.</summary>
    public string Explanation => IsInstalledNow
        ? "Der Treiber wurde über " + (Finding.Candidate?.Source ?? "TreiberPilot")
          + " installiert. Ein neuer Scan bewertet das Gerät neu."
        : Finding.Explanation;

    /// <summary>
    /// Nach erfolgreicher Installation die vom Dienst gemeldete Version, sonst die beim Scan
    /// gefundene Treiberversion.
    /// </summary>
    public string InstalledVersion
        => IsInstalledNow && installedVersionAfter is { Length: > 0 } after
            ? after
            : Finding.InstalledDriver?.Version ?? "Kein Treiber";

    /// <summary>Angebotene Version in der Zeile.</summary>
    public string OfferedVersion => ScanStatusText.Offer(Finding.Candidate);

    /// <summary>
    /// With no offer this is empty text, not null.
    /// </summary>
    public string OfferedProvider => Finding.Candidate?.Manufacturer ?? "";

    /// <summary>Herkunft des Angebots: Quelle und INF-Name oder Titel.</summary>
    public string SourceText => Finding.Candidate is not { } c
        ? ""
        : c.IsLocal ? c.Source + " · " + (c.OriginalInfName ?? c.PublishedName)
        : c.Title is { } title ? c.Source + " · " + title
        : c.Source;

    /// <summary>Offizielle Quelle des Angebots, sonst null.</summary>
    public Uri? DetailsUri => Finding.Candidate?.OfficialSourceUri;

    public bool HasDetails => DetailsUri is not null;

    public string CompatibilityText => Finding.Candidate?.CompatibilityReason ?? "";
}
