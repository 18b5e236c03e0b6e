using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Hardware;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>
/// Die Seite „Gaming": welche GPU verbaut ist, wie aktuell der Grafiktreiber ist und welche
/// Direct3D-Funktionsebene zur Verfügung steht. Dazu die Controller, Lenkräder, der Flugsimulator-Input
/// und die Gaming-Audiogeräte, jeweils mit dem Stand des letzten Treiberscans – alles aus dem
/// Geräteinventar; neu erkannt wird hier nichts.
/// </summary>
public sealed partial class GamingViewModel : InventoryPageViewModel
{
    private readonly IGamingInfoService _gaming;
    private readonly IDriverScanService _scan;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;
    private readonly DeviceDetailsViewModel _details;
    private readonly ILogger<GamingViewModel> _logger;

    private bool _gamingLoaded;

    /// <summary>Die gefundenen Grafikkarten.</summary>
    public ObservableCollection<GpuCardViewModel> Gpus { get; } = [];

    /// <summary>Die Gaming-Geräte, nach Art geordnet (Grafik, Audio, Controller).</summary>
    public ObservableCollection<GamingDeviceGroupViewModel> DeviceGroups { get; } = [];

    public GamingViewModel(
        IHardwareInventoryService inventory,
        IGamingInfoService gaming,
        IDriverScanService scan,
        IDialogService dialogs,
        INavigationService navigation,
        DeviceDetailsViewModel details,
        ILogger<GamingViewModel> logger)
        : base(inventory, logger)
    {
        _gaming = gaming;
        _scan = scan;
        _dialogs = dialogs;
        _navigation = navigation;
        _details = details;
        _logger = logger;
    }

    public override string Title => "Gaming";

    /// <summary>Die offiziellen Treiberseiten der Anbieter, für „Treiberseite öffnen".</summary>
    public IReadOnlyList<OfficialDriverPage> OfficialPages => GamingInfoService.OfficialPages;

    [ObservableProperty]
    private string _featureLevelText = "–";

    [ObservableProperty]
    private string _direct3D12Text = "–";

    [ObservableProperty]
    private string _shaderModelText = "–";

    [ObservableProperty]
    private string? _direct3DMessage;

    [ObservableProperty]
    private bool _hasNoGpu;

    /// <summary>Wann der Treiberstand der Geräte zuletzt gescannt wurde (für die Hinweiszeile).</summary>
    [ObservableProperty]
    private string _scanInfoText = "";

    [RelayCommand]
    private Task ReloadGamingAsync(CancellationToken cancellationToken) => LoadGamingAsync(cancellationToken);

    /// <summary>Öffnet die offizielle Treiberseite eines GPU-Anbieters im Standardbrowser.</summary>
    [RelayCommand]
    private void OpenOfficialPage(OfficialDriverPage? page)
    {
        // Only a page that is in OfficialPages is opened; null or any other page object is
        // ignored.
        if (page is null || !OfficialPages.Contains(page))
        {
            return;
        }

        // With UriKind.Absolute, the Uri constructor throws if the stored Url is relative or
        // malformed.
        _dialogs.OpenWebPage(new Uri(page.Url, UriKind.Absolute));
    }

    /// <summary>Öffnet das technische Detailprotokoll eines Gerätes.</summary>
    [RelayCommand]
    private Task OpenDetailsAsync(GamingDeviceViewModel? item)
    {
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // The details view model is filled before navigating, so the details page opens on this
        // device.
        _details.Show(item.Item.Device, typeof(GamingViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    protected override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        await base.OnNavigatedToAsync(cancellationToken);

        // Gaming data is loaded once per instance. Later navigations skip it, and
        // ReloadGamingAsync forces a fresh read.
        if (!_gamingLoaded)
        {
            await LoadGamingAsync(cancellationToken);
        }
    }

    private async Task LoadGamingAsync(CancellationToken cancellationToken)
    {
        try
        {
            ApplyGaming(await _gaming.GetAsync(cancellationToken));
            // The flag is set only after ApplyGaming succeeds. After a failure it stays false, so
            // the next navigation tries again.
            _gamingLoaded = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on instead of showing the read-error text, and the loaded
            // flag stays false.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Gaming-Angaben konnten nicht gelesen werden.");
            // The earlier GPU cards and Direct3D texts stay as they were; only the message
            // changes.
            Direct3DMessage = "Die Grafikangaben konnten nicht gelesen werden. Details stehen im Protokoll.";
        }
    }

    /// <summary>Zeigt die aus DXGI und Registry ermittelten Grafikangaben an.</summary>
    public void ApplyGaming(GamingInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        Gpus.Clear();
        foreach (GpuInfo gpu in info.Gpus)
        {
            // Vendors are compared with ordinal, case-sensitive equality. A GPU with no matching
            // vendor gets a null page and no button.
            Gpus.Add(new GpuCardViewModel(
                gpu,
                OfficialPages.FirstOrDefault(p => p.Vendor == gpu.Vendor)));
        }

        HasNoGpu = Gpus.Count == 0;

        Direct3DInfo d3d = info.Direct3D;
        // Underscores become dots, so a level reported as "12_1" shows as "12.1".
        FeatureLevelText = d3d.FeatureLevel?.Replace('_', '.') ?? "Nicht ermittelbar";
        Direct3D12Text = d3d.Direct3D12 switch
        {
            true => "Ja",
            false => "Nein",
            null => "Nicht ermittelbar",
        };
        ShaderModelText = d3d.ShaderModel ?? "Nicht ermittelbar";

        // Der Hinweis zur Funktionsebene kommt als letztes; die übrigen Hinweise stehen voran.
        string? message = string.Join(
            " ",
            info.Notes.Append(d3d.Message ?? "").Where(s => s.Length > 0));
        // Empty notes and an empty Direct3D message are dropped. When nothing is left, the message
        // becomes null rather than an empty string.
        Direct3DMessage = message.Length > 0 ? message : null;
    }

    /// <summary>Übernimmt die vorhandenen Geräte mit dem Stand des letzten Treiberscans.</summary>
    protected override void Apply(DeviceInventory inventory) =>
        ApplyDevices(inventory.PresentDevices.ToList(), _scan.Current);

    /// <summary>
    /// Ordnet die bestätigten Geräte in die drei Gruppen ein: Grafikkarten (Display), Audiogeräte
    /// (Media) und Controller (Lenkräder, Sticks, Gamepads, Xbox-Geräte). Der Treiberstand
    /// („aktuell“, „Update verfügbar“) kommt aus <paramref name="scan"/> – gibt es zu einem Gerät
    /// keinen Fund, heißt es „Nicht gescannt“.
    /// </summary>
    public void ApplyDevices(IReadOnlyList<HardwareDevice> present, ScanResult? scan)
    {
        ArgumentNullException.ThrowIfNull(present);

        // The groups are rebuilt on every call and always come in this order, all three of them.
        // An empty group shows its empty-text.
        DeviceGroups.Clear();

        DeviceGroups.Add(new GamingDeviceGroupViewModel(
            "Grafik",
            "\uE7FC",
            Of(d => IsClass(d, "Display")),
            "Keine Grafikkarte erkannt."));

        DeviceGroups.Add(new GamingDeviceGroupViewModel(
            "Audio",
            "\uE767",
            Of(d => IsClass(d, "MEDIA")),
            "Kein Audiogerät erkannt."));

        DeviceGroups.Add(new GamingDeviceGroupViewModel(
            "Controller",
            "\uE7FC",
            Of(IsController),
            "Kein Controller angeschlossen."));

        // StartedAt is turned into local time and shown in the short date-and-time form of the
        // current culture.
        ScanInfoText = scan is not null
            ? string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"Treiberstand laut Treiberscan vom {scan.StartedAt.ToLocalTime():g}.")
            : "Den Treiberstand („aktuell“, „Update verfügbar“) zeigt der Treiberscan – in dieser Sitzung wurde noch nicht gescannt.";

        // Devices are sorted by name, ignoring case, in the current culture. With a null scan
        // every Finding is null, so every device shows "Nicht gescannt".
        List<GamingDeviceViewModel> Of(Func<HardwareDevice, bool> filter) => present
            .Where(filter)
            .OrderBy(d => d.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => new GamingDeviceViewModel(new DeviceItemViewModel(d), scan?.Find(d.Id)))
            .ToList();
    }

    /// <summary>
    /// Erkennt Controller, Lenkräder, Sticks und Gamepads. Übernommen wird nur, was eindeutig auf
    /// Eingabegeräte deutet: alles, was Windows als Xbox-/XNA-Gerät meldet, sowie HID-Geräte, deren
    /// Name auf einen Controller hinweist.
    /// </summary>
    public static bool IsController(HardwareDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The Xbox and XNA classes count as controllers without any name check.
        if (IsClass(device, "XnaComposite") || IsClass(device, "XboxComposite"))
        {
            return true;
        }

        // HID devices count only when their name contains one of ControllerWords. A device of
        // another class is not a controller, whatever its name.
        return IsClass(device, "HIDClass")
               && ControllerWords.Any(w => device.DeviceName.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each word is matched as a case-insensitive substring of the device name, so a short entry
    /// would match many more devices.
    /// </summary>
    private static readonly string[] ControllerWords =
    [
        "gamecontroller", "game controller", "gamepad", "joystick", "xbox", "dualsense", "dualshock",
        "wireless controller", "lenkrad", "racing wheel",
    ];

    private static bool IsClass(HardwareDevice device, string name) =>
        string.Equals(device.DeviceClass, name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Eine gefundene Grafikkarte mit dem Treiberhinweis der Gaming-Seite. Die offizielle Treiberseite
/// gibt es nur für erkannte GPU-Anbieter – bei einer unbekannten Karte entfällt die Schaltfläche.
/// </summary>
public sealed class GpuCardViewModel
{
    public GpuCardViewModel(GpuInfo gpu, OfficialDriverPage? officialPage)
    {
        Gpu = gpu;
        OfficialPage = officialPage;
    }

    public GpuInfo Gpu { get; }

    /// <summary>Die offizielle Seite des Anbieters – nur für erkannte Anbieter.</summary>
    public OfficialDriverPage? OfficialPage { get; }

    public bool HasOfficialPage => OfficialPage is not null;

    public string OfficialPageLabel =>
        OfficialPage is null ? "" : "Treiberseite von " + OfficialPage.Vendor + " öffnen";

    public string Name => Gpu.Name;

    public string Vendor => Gpu.Vendor;

    public string MemoryText => FormatMemory(Gpu.MemoryBytes);

    public string DriverVersion => Gpu.DriverVersion ?? "Nicht verfügbar";

    public string DriverDate => FormatDate(Gpu.DriverDate);

    public string WddmText => Gpu.WddmVersion is { } wddm
        ? wddm + " (aus der Treiberversion abgeleitet)"
        : "Nicht ermittelbar";

    /// <summary>Speicher in MB bzw. GB; der Wert kommt in Byte.</summary>
    public static string FormatMemory(ulong? bytes)
    {
        // The check catches both null and zero.
        if (bytes is not > 0)
        {
            return "Nicht verfügbar";
        }

        ulong value = bytes.Value;
        // 1073741824 is 2^30. 8589934592 bytes gives "8 GB", and 536870912 bytes stays below the
        // limit and gives "512 MB".
        if (value >= 1073741824.0)
        {
            return string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"{value / 1073741824.0:0.#} GB");
        }

        return string.Create(
            System.Globalization.CultureInfo.CurrentCulture,
            $"{value / 1048576.0:0} MB");
    }

    /// <summary>Treiberdatum landesüblich; Registry-Format ist MM-TT-JJJJ.</summary>
    public static string FormatDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Nicht verfügbar";
        }

        // One-digit or two-digit months and days are accepted with either a dash or a slash, and
        // ISO order is accepted too. Text that does not parse is returned unchanged.
        return DateTime.TryParseExact(
            value.Trim(),
            ["M-d-yyyy", "M/d/yyyy", "yyyy-MM-dd"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out DateTime date)
            ? date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture)
            : value;
    }
}

/// <summary>Ein Gaming-Gerät mit dem Treiberstand aus dem letzten Scan.</summary>
public sealed record GamingDeviceViewModel(DeviceItemViewModel Item, ScanFinding? Finding)
{
    /// <summary>Das Scan-Ergebnis des Geräts; „Nicht gescannt“, wenn es noch nicht gescannt wurde.</summary>
    public string ScanStatus => Finding is { } finding
        ? ScanStatusText.Label(finding.Status)
        : "Nicht gescannt";

    /// <summary>
    /// Without a finding, the kind is "Neutral".
    /// </summary>
    public string ScanKind => Finding is { } finding ? ScanStatusText.Kind(finding.Status) : "Neutral";

    public string ScanExplanation => Finding?.Explanation ?? "Starte den Treiberscan, um den Treiberstand zu ermitteln.";
}
