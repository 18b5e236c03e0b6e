using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Detailansicht eines einzelnen Geräts: technische Eigenschaften, Treiberinformationen
/// aus dem <see cref="IDriverScanService"/> und die Aktionen Gerät beobachten,
/// Herstellerseite öffnen und, soweit ein Fremdhersteller-Treiber installiert ist,
/// die Signatur prüfen.
/// </summary>
public sealed partial class DeviceDetailsViewModel : PageViewModel
{
    private readonly INavigationService _navigation;
    private readonly IDriverInventoryService _drivers;
    private readonly IDriverScanService? _scan;
    private readonly IManufacturerSourceResolver? _manufacturers;
    private readonly IDialogService? _dialogs;
    private readonly IInstalledDriverSignatureChecker? _signatures;
    private readonly IWatchlistService? _watchlist;
    private bool _applyingWatch;
    private CancellationTokenSource? _signatureCts;

    /// <summary>Die Seite, zu der <see cref="BackCommand"/> zurückkehrt.</summary>
    private Type _returnPage = typeof(DeviceManagerViewModel);
    private bool _hasDriverEntry;
    private bool _driverInfoFailed;

    public DeviceDetailsViewModel(INavigationService navigation, IDriverInventoryService drivers, IDriverScanService? scan = null, IManufacturerSourceResolver? manufacturers = null, IDialogService? dialogs = null, IInstalledDriverSignatureChecker? signatures = null, IWatchlistService? watchlist = null)
    {
        _watchlist = watchlist;
        _signatures = signatures;
        _navigation = navigation;
        _drivers = drivers;
        _scan = scan;
        _manufacturers = manufacturers;
        _dialogs = dialogs;
    }

    public override string Title => "Gerätedetails";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDevice), nameof(Properties), nameof(HardwareIdsText), nameof(CompatibleIdsText), nameof(ManufacturerSource), nameof(HasManufacturerSource))]
    public partial DeviceItemViewModel? Item { get; private set; }

    /// <summary>Das Treiberpaket des Geräts, erst einmal im Hintergrund geladen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Properties))]
    public partial InstalledDriver? Driver { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Properties))]
    public partial bool DriverInfoLoaded { get; private set; }

    public bool HasDevice => Item is not null;

    /// <summary>
    /// The list is rebuilt on every read, from the current fields.
    /// </summary>
    public IReadOnlyList<DeviceProperty> Properties => Item is null ? [] : BuildProperties(Item);

    public string HardwareIdsText => Join(Item?.Device.HardwareIds);
    public string CompatibleIdsText => Join(Item?.Device.CompatibleIds);

    /// <summary>Bekannter Herstellerdatenanbieter für Anbieter und Hardware-ID des Geräts.</summary>
    public ManufacturerSourceMetadata? ManufacturerSource => Item is not null ? _manufacturers?.ResolveDevice(Item.Device) : null;

    public bool HasManufacturerSource => ManufacturerSource is not null;

    [RelayCommand]
    private void OpenManufacturerPage()
    {
        // Read once, so the check and the open use the same result.
        var source = ManufacturerSource;
        if (source is not null)
            _dialogs?.OpenWebPage(source.SupportUri);
    }

    /// <summary>Ob das geladene Gerät überhaupt beobachtet werden kann: Es braucht eine stabile
    /// Instanz-ID – ohne sie ließe sich das Gerät nach einer Trennung nicht wiederfinden.</summary>
    public bool CanWatch => _watchlist is not null && !string.IsNullOrWhiteSpace(Item?.Device.DeviceInstanceId);

    [ObservableProperty]
    public partial bool IsWatched { get; set; }

    partial void OnIsWatchedChanged(bool value)
    {
        // ApplyWatched sets IsWatched and lands here too. The flag keeps that from being written
        // back to the watchlist as a user change.
        if (_applyingWatch || _watchlist is null || Item?.Device is not { } device)
            return;
        // Errors other than cancellation are caught and reported inside SetWatchedAsync.
        _ = SetWatchedAsync(device, value);
    }

    /// <summary>Fehlermeldung, wenn die Watchlist nicht gelesen oder geändert werden konnte.</summary>
    [ObservableProperty]
    public partial string? WatchMessage { get; private set; }

    /// <summary>Überträgt eine Änderung des Schalters in die Watchlist. Scheitert sie, springt
    /// der Schalter auf den vorherigen Zustand zurück.</summary>
    private async Task SetWatchedAsync(HardwareDevice device, bool watched)
    {
        // A message from an earlier failure is cleared before the new attempt.
        WatchMessage = null;
        try
        {
            await _watchlist!.SetWatchedAsync(device, watched, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // As in LoadWatchedAsync, a failure that arrives after another device has been opened
            // is dropped, so it does not reset that device's switch.
            if (!ReferenceEquals(Item?.Device, device))
                return;
            WatchMessage = "Die Watchlist konnte nicht geändert werden: " + exception.Message;
            // Eigene Zuweisung: das Zurücksetzen darf nicht wieder SetWatchedAsync auslösen.
            ApplyWatched(!watched);
        }
    }

    /// <summary>Holt den Stand aus der Watchlist, sobald das Gerät geöffnet ist.</summary>
    private async Task LoadWatchedAsync(HardwareDevice device)
    {
        if (_watchlist is null)
            return;
        try
        {
            var entries = await _watchlist.GetAsync(CancellationToken.None);
            // The watchlist read can finish after another device has been opened. Its answer is
            // dropped then, so the switch never shows the state of the previous device.
            if (!ReferenceEquals(Item?.Device, device))
                return;
            ApplyWatched(entries.Any(e => string.Equals(e.DeviceInstanceId, device.DeviceInstanceId, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            WatchMessage = "Die Watchlist konnte nicht gelesen werden: " + exception.Message;
        }
    }

    /// <summary>Lädt den gemerkten Zustand, ohne den Schalter als Änderung aufzufassen.</summary>
    private void ApplyWatched(bool value)
    {
        _applyingWatch = true;
        // finally resets the flag even if a change handler throws. Otherwise every later toggle
        // would be ignored.
        try { IsWatched = value; } finally { _applyingWatch = false; }
    }

    /// <summary>Ob sich die Signatur des Pakets prüfen lässt. Nur für Fremdhersteller-Treiber
    /// (<c>oem*.inf</c>).</summary>
    public bool CanVerifySignature => _signatures is not null && IsThirdPartyInf(Item?.Device.InfName);

    /// <summary>Erklärender Hinweis zur Signaturprüfung, je nach installiertem Treiber.</summary>
    public string SignatureCheckHint => IsThirdPartyInf(Item?.Device.InfName)
        ? "Prüft den Treiberkatalog dieses Treibers (Kette und Widerruf) und gleicht jede Datei des installierten Pakets mit dem Katalog ab. Es wird nichts verändert."
        : Item?.Device.InfName is null
            ? "Für dieses Gerät ist kein Treiber installiert."
            : "Windows-Bordtreiber prüft Windows selbst. Eigene Prüfung durch TreiberPilot: Noch nicht verfügbar.";

    /// <summary>Ob gerade eine Signaturprüfung läuft.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifySignatureCommand))]
    public partial bool IsVerifyingSignature { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignatureCheck))]
    public partial StatusBadgeViewModel? SignatureCheckBadge { get; private set; }

    [ObservableProperty]
    public partial string? SignatureCheckText { get; private set; }

    public bool HasSignatureCheck => SignatureCheckBadge is not null;

    [RelayCommand(CanExecute = nameof(CanStartSignatureCheck))]
    private async Task VerifySignatureAsync()
    {
        // A device without an INF file has no package to check.
        if (_signatures is null || Item?.Device.InfName is not { } inf)
            return;
        IsVerifyingSignature = true;
        SignatureCheckBadge = null;
        SignatureCheckText = null;
        _signatureCts = new CancellationTokenSource();
        try
        {
            // OriginalInfName is null while the driver info is not loaded yet.
            var result = await _signatures.VerifyAsync(inf, Driver?.OriginalInfName, _signatureCts.Token);
            // A check that finished after Show opened another device takes the cancel path, so its
            // result is not shown for the new device.
            _signatureCts.Token.ThrowIfCancellationRequested();
            SignatureCheckText = result.Details;
            SignatureCheckBadge = Badge(result);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check shows nothing. The badge was already cleared before the call.
            SignatureCheckText = null;
        }
        catch (IOException exception)
        {
            SignatureCheckText = "Das Treiberpaket konnte nicht gelesen werden: " + exception.Message;
            SignatureCheckBadge = new StatusBadgeViewModel("Neutral", "Nicht prüfbar");
        }
        catch (UnauthorizedAccessException exception)
        {
            SignatureCheckText = "Das Treiberpaket konnte nicht gelesen werden: " + exception.Message;
            SignatureCheckBadge = new StatusBadgeViewModel("Neutral", "Nicht prüfbar");
        }
        finally
        {
            IsVerifyingSignature = false;
            // The source is disposed and nulled on every path, so Show cancels only a check that
            // is still running.
            _signatureCts.Dispose();
            _signatureCts = null;
        }
    }

    /// <summary>Die Plakette für das Prüfergebnis. Ein nicht lesbares Paket ist neutral,
    /// jeder andere Mangel ein Problem.</summary>
    public static StatusBadgeViewModel Badge(InstalledSignatureCheck result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Status switch
        {
            SignatureStatus.Signed => result.FilesSignedSeparately > 0 ? new StatusBadgeViewModel("Check", "Gültig, mit Hinweis") : new StatusBadgeViewModel("Ok", "Gültig signiert"),
            SignatureStatus.Unknown => new StatusBadgeViewModel("Neutral", "Nicht prüfbar"),
            SignatureStatus.Unsigned => new StatusBadgeViewModel("Problem", "Nicht signiert"),
            SignatureStatus.Revoked => new StatusBadgeViewModel("Problem", "Zertifikat widerrufen"),
            SignatureStatus.Untrusted => new StatusBadgeViewModel("Problem", "Nicht vertrauenswürdig"),
            _ => new StatusBadgeViewModel("Problem", "Ungültig"),
        };
    }

    /// <summary>
    /// The command stays disabled while a check runs, so a second run cannot replace _signatureCts
    /// mid-check.
    /// </summary>
    private bool CanStartSignatureCheck() => CanVerifySignature && !IsVerifyingSignature;

    /// <summary>Fremdhersteller-INF-Dateien: <c>oem</c>, gefolgt von einer fortlaufenden Nummer.</summary>
    private static bool IsThirdPartyInf(string? inf) =>
        inf is { Length: > 7 }
        && inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
        && inf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
        && inf[3..^4].All(char.IsAsciiDigit);

    /// <summary>Übernimmt ein Gerät und kehrt anschließend zu <paramref name="returnPage"/> zurück.</summary>
    public void Show(HardwareDevice device, Type returnPage)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(returnPage);
        _returnPage = returnPage;
        // Asks a check still running for the previous device to stop. Its cancel path clears the
        // text, and the badge is cleared here.
        _signatureCts?.Cancel();
        SignatureCheckBadge = null;
        SignatureCheckText = null;
        Item = new DeviceItemViewModel(device);
        WatchMessage = null;
        // The switch shows "off" until the watchlist answers. ApplyWatched keeps this reset from
        // being saved.
        ApplyWatched(false);
        // CanWatch, CanVerifySignature and SignatureCheckHint derive from Item but are not in
        // Item's notify list, so they are raised here.
        OnPropertyChanged(nameof(CanWatch));
        _ = LoadWatchedAsync(device);
        OnPropertyChanged(nameof(CanVerifySignature));
        OnPropertyChanged(nameof(SignatureCheckHint));
        VerifySignatureCommand.NotifyCanExecuteChanged();
        // Was der letzte Scan ohnehin hat, zeigt die Seite sofort; einen fehlenden oder
        // veralteten Stand ermittelt das Laden der Seite nach.
        ApplyDriver(_drivers.Current);
    }

    /// <summary>Holt die Treiberinformationen nach, sobald die Seite geladen wird.</summary>
    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // Show already applied the last inventory. It is asked for again here: while the hardware
        // has not changed the same one comes back, after a change (e.g. "Neu erkennen") a new one.
        if (Item is null)
            return;
        try
        {
            // A null result leaves DriverInfoLoaded false, so the next navigation asks again.
            ApplyDriver(await _drivers.GetOrRefreshAsync(cancellationToken));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Kein dauerhafter Zustand mehr: die Seite fragt beim nächsten Laden erneut.
            _driverInfoFailed = true;
            // DriverInfoLoaded may already be false and so raises nothing. _driverInfoFailed is a
            // plain field, so Properties must be raised by hand for the signature row to show the
            // failure.
            DriverInfoLoaded = false;
            OnPropertyChanged(nameof(Properties));
        }
    }

    private void ApplyDriver(DriverInventory? inventory)
    {
        var entry = Item is null ? null : inventory?.Find(Item.Device.Id);
        // Both fields are set before Driver and DriverInfoLoaded because those setters raise
        // Properties, which reads the fields. A loaded inventory without an entry gives the
        // "connected devices only" text.
        _hasDriverEntry = entry is not null;
        _driverInfoFailed = false;
        Driver = entry?.Driver;
        DriverInfoLoaded = inventory is not null;
    }

    [RelayCommand]
    private Task BackAsync() => _navigation.NavigateToAsync(_returnPage);

    private IReadOnlyList<DeviceProperty> BuildProperties(DeviceItemViewModel item)
    {
        var device = item.Device;
        var properties = new List<DeviceProperty>
        {
            new("Status", item.StatusText),
            new("Hersteller", item.Manufacturer),
            new("Geräteklasse", device.DeviceClass is null ? "Andere Geräte" : $"{item.ClassName} ({device.DeviceClass})"),
            new("Klassen-GUID", device.ClassGuid?.ToString("B") ?? "Nicht verfügbar"),
            new("Geräteinstanz-ID", device.DeviceInstanceId),
            new("Ort", device.LocationInfo ?? "Nicht verfügbar"),
            new("Dienst", device.Service ?? "Nicht verfügbar"),
            new("Treiberanbieter", device.DriverProvider ?? "Nicht verfügbar"),
            new("Treiberversion", item.DriverVersion),
            new("Treiberdatum", item.DriverDate),
            new("INF-Datei", Driver?.OriginalInfName is { } original
                ? $"{device.InfName} (ursprünglich {original})"
                : device.InfName ?? "Nicht verfügbar"),
            new("Treiber installiert am", device.DriverInstallDate?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "Nicht verfügbar"),
            new("Treibersignatur", _driverInfoFailed
                ? "Konnte nicht ermittelt werden. Details stehen im Protokoll."
                : !DriverInfoLoaded
                    ? "Wird ermittelt …"
                    : _hasDriverEntry
                        ? DriverSignatureText.Long(Driver)
                        : "Nur für angeschlossene Geräte verfügbar."),
        };
        properties.AddRange(ScanProperties(device));
        return properties;
    }

    /// <summary>Treiberbezogene Eigenschaften aus dem letzten Scan. Nur Geräte, die das Ergebnis
    /// erfasst hat – der Scan umfasst ausschließlich angeschlossene Geräte.</summary>
    private IEnumerable<DeviceProperty> ScanProperties(HardwareDevice device)
    {
        // Without a scan in this session, only a single scan row is shown.
        var scan = _scan?.Current;
        if (scan is null)
        {
            yield return new DeviceProperty("Treiberscan", "In dieser Sitzung noch nicht gescannt.");
            yield break;
        }
        // Devices the scan did not cover get no finding and no offer rows.
        var finding = scan.Find(device.Id);
        if (finding is null)
        {
            yield return new DeviceProperty("Treiberscan", "Nicht bewertet – der Scan umfasst nur angeschlossene Geräte.");
            yield break;
        }

        yield return new DeviceProperty("Treiberscan", ScanStatusText.Label(finding.Status) + " – " + finding.Explanation);
        if (finding.Candidate is { } candidate)
        {
            // The source is left out when it equals the manufacturer, ignoring case, so the name
            // does not appear twice.
            var source = string.Equals(candidate.Source, candidate.Manufacturer, StringComparison.OrdinalIgnoreCase) ? null : candidate.Source;
            // Local candidates are named by INF file, preferring the original name over the
            // published one. Others use their title.
            var name = candidate.IsLocal ? candidate.OriginalInfName ?? candidate.PublishedName : candidate.Title;
            // Blank parts are dropped. If none remain, the parentheses are omitted.
            var detail = string.Join(", ", new[] { source, name }.Where(s => !string.IsNullOrWhiteSpace(s)));
            yield return new DeviceProperty("Verfügbarer Treiber", ScanStatusText.Offer(candidate) + " von " + candidate.Manufacturer + (detail.Length > 0 ? $" ({detail})" : ""));
            yield return new DeviceProperty("Kompatibilität", candidate.CompatibilityReason);
        }
    }

    private static string Join(IReadOnlyList<string>? values) =>
        values is { Count: > 0 } ? string.Join(Environment.NewLine, values) : "Nicht verfügbar";
}
