/*
 * Mirrors the license service's current state into bindable page properties and runs activation,
 * sign-off and an on-demand online check through one shared wrapper. Apply is the single path from
 * a LicenseState to the display. It runs at construction, on every Changed event (posted to the
 * captured UI context), after LoadAsync when the page is navigated to, and in the finally block of
 * every command run. RunAsync sets IsBusy, which disables all three license commands until it
 * finishes. The constructor should run on the UI thread so that the synchronization context it
 * captures is the one bindings use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Seite zur Lizenzierung: Schlüssel aktivieren, Status sehen, abmelden.</summary>
public sealed partial class LicenseViewModel : PageViewModel
{
    private readonly ILicenseService _license;
    private readonly IDialogService _dialogs;
    private readonly ILogger<LicenseViewModel> _logger;
    /// <summary>
    /// Captured once in the constructor. When it is null, Post runs actions inline on whatever
    /// thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _ui;

    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private StatusBadgeViewModel _statusBadge = new("Neutral", "Kostenlos");
    /// <summary>
    /// HasLicense is false only for status None, so an Expired or Invalid license still enables
    /// Deactivate and CheckNow through CanUseLicense.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivation)), NotifyCanExecuteChangedFor(nameof(DeactivateCommand), nameof(CheckNowCommand))]
    private bool _hasLicense;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivation))]
    private bool _isActive;
    [ObservableProperty] private IReadOnlyList<string> _facts = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<ProFeatureRow> _features = Array.Empty<ProFeatureRow>();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand))]
    private string _keyInput = "";

    /// <summary>
    /// Notifies all three license commands, so they are disabled while RunAsync is in flight and
    /// re-enabled in its finally block.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand), nameof(DeactivateCommand), nameof(CheckNowCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string? _infoText;

    public LicenseViewModel(ILicenseService license, IDialogService dialogs, ILogger<LicenseViewModel> logger)
    {
        _license = license;
        _dialogs = dialogs;
        _logger = logger;
        _ui = SynchronizationContext.Current;

        // The handler goes through Post so that Apply's property changes are raised on the
        // captured UI context.
        _license.Changed += (_, state) => Post(() => Apply(state));
        // Fills the page immediately, before OnNavigatedToAsync has loaded anything.
        Apply(license.Current);
    }

    public override string Title => "Lizenz";

    /// <summary>Was immer kostenlos bleibt.</summary>
    public string FreeText =>
        "Immer kostenlos: Treiberscan mit Online-Suche, Treiberliste, Hardware, Geräte-Manager, Gaming, Backup, Wiederherstellung und Rückgängig, Diagnose mit Bluescreen-Analyse, SFC und DISM, KI-Text, Verlauf und Exporte als HTML, CSV, JSON und TXT. Auch nach Ablauf einer Lizenz.";

    public string PrivacyText =>
        "Beim Aktivieren und bei der täglichen Bestätigung überträgt TreiberPilot an aktivierung.example nur den Lizenzschlüssel, eine pseudonyme Gerätekennung (aus der Windows-Maschinenkennung berechnet, ohne Namen oder Seriennummern) und die Version von TreiberPilot. Gerätelisten, Diagnosen und Namen werden nie übertragen. Ohne Internet gilt eine aktive Lizenz 14 Tage weiter.";
    /// <summary>
    /// Recomputed on changes to IsActive or HasLicense, since both notify it.
    /// </summary>
    public bool ShowActivation => !IsActive;

    /// <summary>Übernimmt den Lizenzzustand in die Anzeige.</summary>
    /// <param name="state">Aktueller Lizenzzustand.</param>
    public void Apply(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        Headline = state.Headline;
        Detail = state.Detail;
        // For example, an Expired state gives IsActive false and HasLicense true: the activation
        // panel shows, and sign-off and the check stay enabled.
        IsActive = state.Status == LicenseStatus.Active;
        HasLicense = state.Status != LicenseStatus.None;

        StatusBadge = state.Status switch
        {
            LicenseStatus.Active => new StatusBadgeViewModel("Ok", state.IsTrial ? "Testversion" : "Pro aktiv"),
            LicenseStatus.Expired => new StatusBadgeViewModel("Check", "Abgelaufen"),
            LicenseStatus.Invalid => new StatusBadgeViewModel("Problem", "Ungültig"),
            _ => new StatusBadgeViewModel("Neutral", "Kostenlos")
        };

        // Only values that are present become facts, so a state without key, plan or dates yields
        // an empty list.
        var content = new List<string>();
        if (state.MaskedKey is not null)
        {
            content.Add("Lizenzschlüssel: " + state.MaskedKey);
        }

        if (state.PlanName is not null)
        {
            content.Add("Plan: " + state.PlanName);
        }

        if (state.LicenseExpires is { } licenseEnd)
        {
            content.Add("Laufzeit bis: " + Format(licenseEnd));
        }

        // The offline lease date is listed only for an active license; for other statuses it is
        // left out even when set.
        if (state.Status == LicenseStatus.Active && state.LeaseExpires is { } lease)
        {
            content.Add("Ohne Internet gültig bis: " + Format(lease));
        }

        if (state.LastOnlineCheck is { } check)
        {
            // The "g" pattern shows the short date plus time, unlike Format, which shows the date
            // only.
            content.Add("Zuletzt online bestätigt: " + check.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo("de-DE")));
        }

        Facts = content;

        // Builds one row per entry in ProFeatures.All, with the badge chosen by state.Has for that
        // feature.
        Features = ProFeatures.All
            .Select(f => new ProFeatureRow(ProFeatures.Label(f), state.Has(f)
                ? new StatusBadgeViewModel("Ok", "Freigeschaltet")
                : new StatusBadgeViewModel("Neutral", "Gesperrt")))
            .ToList();
    }

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Resuming on the captured context keeps Apply's property setters on the UI thread.
        await _license.LoadAsync(cancellationToken).ConfigureAwait(true);
        Apply(_license.Current);
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateKeyAsync()
    {
        // The key is read before the await, so edits made during the call do not change what is
        // sent.
        var key = KeyInput;
        var result = await RunAsync(() => _license.ActivateAsync(key, CancellationToken.None)).ConfigureAwait(true);
        // The result is null when RunAsync caught an exception. On failure the input is kept so
        // the user can correct it.
        if (result?.Success == true)
        {
            KeyInput = "";
        }
    }

    private bool CanActivate() => !IsBusy && !string.IsNullOrWhiteSpace(KeyInput);

    [RelayCommand(CanExecute = nameof(CanUseLicense))]
    private async Task DeactivateAsync()
    {
        // If the user declines, the method returns before any busy state or message is touched.
        if (!_dialogs.Confirm(
                "PC abmelden",
                "TreiberPilot meldet diesen PC bei aktivierung.example ab und gibt den Geräteplatz frei. "
                + "Die Pro-Funktionen sind danach auf diesem PC gesperrt; deine Daten, Sicherungen und installierten Treiber bleiben unverändert.\n\n"
                + "Du kannst den Schlüssel danach auf einem anderen PC (oder später wieder hier) aktivieren.\n\nJetzt abmelden?"))
        {
            return;
        }

        // The returned result is ignored because RunAsync has already set the info or error text.
        await RunAsync(() => _license.DeactivateAsync(CancellationToken.None)).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanUseLicense))]
    private Task CheckNowAsync() => RunAsync(() => _license.RefreshAsync(true, CancellationToken.None));

    private bool CanUseLicense() => !IsBusy && HasLicense;

    [RelayCommand]
    private void OpenProductPage() => _dialogs.OpenWebPage(new Uri("https://aktivierung.example/products/treiberpilot"));

    [RelayCommand]
    private void OpenPricing() => _dialogs.OpenWebPage(new Uri("https://aktivierung.example/pricing"));

    /// <summary>
    /// Returns null only for a caught non-cancellation exception. A cancellation propagates to the
    /// command after the finally block runs.
    /// </summary>
    private async Task<LicenseActionResult?> RunAsync(Func<Task<LicenseActionResult>> action)
    {
        IsBusy = true;
        ErrorText = null;
        InfoText = null;
        try
        {
            // Task.Run moves the service call off the UI thread. ConfigureAwait(true) resumes on
            // the captured context for the setters below.
            var result = await Task.Run(action).ConfigureAwait(true);
            if (result.Success)
            {
                InfoText = result.Message;
            }
            else
            {
                ErrorText = result.Message;
            }

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Lizenzvorgang fehlgeschlagen");
            ErrorText = "Der Vorgang ist fehlgeschlagen. Details stehen im Protokoll.";
            return null;
        }
        finally
        {
            IsBusy = false;
            // Re-applying here refreshes the display after success, failure or exception, whether
            // or not Changed was raised.
            Apply(_license.Current);
        }
    }

    private void Post(Action action)
    {
        // Runs inline when no context was captured or when already on it, so nothing is queued
        // needlessly.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
            return;
        }

        _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// Converts to local time and shows the date only, in German format.
    /// </summary>
    private static string Format(DateTimeOffset value)
        => value.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
}
