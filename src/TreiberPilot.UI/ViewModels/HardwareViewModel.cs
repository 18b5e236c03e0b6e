/*
 * Turns a device inventory into the hardware overview: counter texts, one group per entry of
 * Categories that has present devices, and a list of present devices with problems. Apply receives
 * the inventory and rebuilds both collections from scratch, so calling it again fully replaces the
 * previous view. Opening an item first hands its device to the shared details view model and only
 * then navigates there. The device manager page is reached through navigation alone, with no
 * device handed over.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>Eine Hardware-Gruppe der Uebersicht (Prozessor, Grafik, ...).</summary>
public sealed record HardwareCategoryViewModel(string Title, string Glyph, IReadOnlyList<DeviceItemViewModel> Devices);

/// <summary>
/// Hardware: alle vorhandenen Geraete nach Geraeteklasse gruppiert
/// (Prozessor, Grafik, Monitore, Audio, Netzwerk, ...) - plus ein Problembereich.
/// Ein Doppelklick zeigt die Geraetedetails; der Geraete-Manager ist eigens erreichbar.
/// </summary>
public sealed partial class HardwareViewModel : InventoryPageViewModel
{
    /// <summary>Geraeteklassen, die als eigene Hardware-Gruppe erscheinen.</summary>
    public static readonly IReadOnlyList<(string Title, string Glyph, string[] Classes)> Categories =
    [
        ("Prozessor", "\uE950", ["Processor"]),
        ("Grafik", "\uE7F4", ["Display"]),
        ("Monitore", "\uE7F8", ["Monitor"]),
        ("Audio", "\uE767", ["MEDIA"]),
        ("Netzwerk", "\uE968", ["Net"]),
        ("Bluetooth", "\uE702", ["Bluetooth"]),
        ("Laufwerke", "\uEDA2", ["DiskDrive", "CDROM"]),
        ("Speichercontroller", "\uE964", ["SCSIAdapter", "HDC"]),
        ("USB-Controller", "\uECF0", ["USB"]),
        ("Eingabegeräte", "\uE765", ["Keyboard", "Mouse"]),
        ("Kameras", "\uE722", ["Camera", "Image"]),
        ("Drucker", "\uE749", ["Printer"]),
    ];

    /// <summary>
    /// Injected services; the details view model is shared with the page it is navigated to.
    /// </summary>
    private readonly INavigationService _navigation;
    private readonly DeviceDetailsViewModel _details;
    public ObservableCollection<HardwareCategoryViewModel> CategoryItems { get; } = new();
    public ObservableCollection<DeviceItemViewModel> ProblemDevices { get; } = new();

    [ObservableProperty]
    private string _presentCount = "–";
    [ObservableProperty]
    private string _problemCount = "–";
    [ObservableProperty]
    private string _disabledCount = "–";
    [ObservableProperty]
    private string _notPresentCount = "–";
    [ObservableProperty]
    private bool _hasProblems;

    public HardwareViewModel(IHardwareInventoryService inventory, INavigationService navigation,
        DeviceDetailsViewModel details, ILogger<HardwareViewModel> logger) : base(inventory, logger)
    {
        _navigation = navigation;
        _details = details;
    }

    public override string Title => "Hardware";

    [RelayCommand]
    private Task OpenDetailsAsync(DeviceItemViewModel? item)
    {
        // The command parameter can be null, for example with nothing selected; then nothing
        // happens.
        if (item is null)
        {
            return Task.CompletedTask;
        }
        // Must run before navigating so the details page already holds the device when it appears;
        // this page's type is passed along with it.
        _details.Show(item.Device, typeof(HardwareViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    [RelayCommand]
    private Task OpenDeviceManagerAsync() => _navigation.NavigateToAsync<DeviceManagerViewModel>();

    protected override void Apply(DeviceInventory inventory)
    {
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        PresentCount = inventory.PresentCount.ToString(ci);
        ProblemCount = inventory.ProblemCount.ToString(ci);
        DisabledCount = inventory.DisabledCount.ToString(ci);
        // Derived rather than read: with 120 devices and 95 present this shows 25.
        NotPresentCount = (inventory.Devices.Count - inventory.PresentCount).ToString(ci);

        // Materialised once because it is scanned again for each of the twelve categories and for
        // the problem list.
        var present = inventory.PresentDevices.ToList();

        CategoryItems.Clear();
        foreach (var (title, glyph, classes) in Categories)
        {
            // Class names match case-insensitively and a null class never matches. The class names
            // in the table are all distinct, so a device lands in at most one group; devices of
            // unlisted classes appear in none. Equal name, status and driver version collapse into
            // one item: three identical controllers become one entry with Count 3, while a
            // differing driver version stays separate.
            var items = present.Where(d => classes.Contains(d.DeviceClass ?? "", StringComparer.OrdinalIgnoreCase))
                .GroupBy(d => (d.DeviceName, d.Status, d.DriverVersion))
                .Select(g => new DeviceItemViewModel(g.First()) { Count = g.Count() })
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Categories without any present device are left out entirely.
            if (items.Count > 0)
            {
                CategoryItems.Add(new HardwareCategoryViewModel(title, glyph, items));
            }
        }

        ProblemDevices.Clear();
        // Problem devices are listed one per device, ungrouped and regardless of class, but only
        // if present.
        foreach (var device in present.Where(d => d.HasProblem).OrderBy(d => d.DeviceName, StringComparer.CurrentCultureIgnoreCase))
        {
            ProblemDevices.Add(new DeviceItemViewModel(device));
        }
        HasProblems = ProblemDevices.Count > 0;
    }
}
