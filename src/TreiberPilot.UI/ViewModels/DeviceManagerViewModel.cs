/*
 * Turns a device inventory into a filtered, grouped list for a device-manager page. Apply wraps
 * each device of a DeviceInventory in a row object and keeps the full list. ApplyFilter then
 * narrows that list by presence, problem state and search text, groups the remaining rows by
 * display class name, rebuilds Groups and writes a summary line. Changing the search text or
 * either toggle reruns the same filter over the kept list, so no fresh inventory is needed.
 * Opening a row hands its device to the shared details view model before navigating there.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.UI.Services;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Services;

namespace TreiberPilot.UI.ViewModels;

/// <summary>A single device row, derived from a <see cref="HardwareDevice"/>.</summary>
public sealed class DeviceItemViewModel
{
    /// <summary>
    /// Fallback text shown when the manufacturer, driver version or driver date is absent.
    /// </summary>
    public const string Missing = "Nicht verfügbar";

    public DeviceItemViewModel(HardwareDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        Device = device;
    }

    public HardwareDevice Device { get; }

    public string Name => Device.DeviceName;

    /// <summary>Name, with the multiplicity shown for collapsed duplicates ("Intel … (2×)").</summary>
    public string DisplayName => Count <= 1
        ? Name
        : string.Create(CultureInfo.CurrentCulture, $"{Name} ({Count}×)");

    /// <summary>How often this device occurs. 1 for a unique device; more than 1 for exact duplicates.</summary>
    public int Count { get; init; } = 1;

    public string ClassName => DeviceClassNames.GetDisplayName(Device.DeviceClass);
    public string Manufacturer => Device.Manufacturer ?? Missing;

    /// <summary>
    /// The pattern `is &gt; 0` treats a null or zero code as no code, so only the status text
    /// appears; an Error status with code 28 gives the status text followed by "(Code 28)".
    /// </summary>
    public string StatusText => Device.ErrorCode is > 0
        ? string.Create(CultureInfo.CurrentCulture, $"{DeviceProblemCodes.StatusText(Device.Status)} (Code {Device.ErrorCode})")
        : DeviceProblemCodes.StatusText(Device.Status);

    /// <summary>
    /// Short keys that classify the status: Error and DriverMissing both map to "Problem", and any
    /// status not listed falls through to "Unknown".
    /// </summary>
    public string StatusKind => Device.Status switch
    {
        DeviceStatus.Working => "Ok",
        DeviceStatus.Error or DeviceStatus.DriverMissing => "Problem",
        DeviceStatus.Disabled => "Disabled",
        DeviceStatus.NotPresent => "Absent",
        _ => "Unknown"
    };

    public string Explanation => DeviceProblemCodes.Explain(Device.Status, Device.ErrorCode);

    /// <summary>
    /// A missing version reads "Kein Treiber" only when the status is DriverMissing; every other
    /// missing version shows the generic fallback.
    /// </summary>
    public string DriverVersion =>
        Device.DriverVersion ?? (Device.Status == DeviceStatus.DriverMissing ? "Kein Treiber" : Missing);

    public string DriverDate => FormatDate(Device.DriverDate) ?? Missing;

    public bool HasProblem => Device.HasProblem;

    public bool Matches(string search)
    {
        // A null, empty or whitespace-only search matches every row, so clearing the box shows
        // everything the other filters allow.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        // Only the term is trimmed, not the fields. Matching is a case-insensitive substring test
        // under the current culture, run against the name, manufacturer, display class name, raw
        // class, instance id and every hardware id.
        var term = search.Trim();
        return Contains(Name, term)
               || Contains(Device.Manufacturer, term)
               || Contains(ClassName, term)
               || Contains(Device.DeviceClass, term)
               || Contains(Device.DeviceInstanceId, term)
               || Device.HardwareIds.Any(id => Contains(id, term));
    }

    /// <summary>
    /// The date is converted to UTC before short-date ("d") formatting, so the shown day is the UTC
    /// calendar day. A null date gives null, which callers replace with Missing.
    /// </summary>
    public static string? FormatDate(DateTimeOffset? date) =>
        date?.UtcDateTime.ToString("d", CultureInfo.CurrentCulture);

    /// <summary>
    /// Null fields never match.
    /// </summary>
    private static bool Contains(string? value, string term) =>
        value is not null && value.Contains(term, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>One device class with its number of devices.</summary>
public sealed record DeviceGroupViewModel(string Title, IReadOnlyList<DeviceItemViewModel> Devices)
{
    public int Count => Devices.Count;
    public bool HasProblems => Devices.Any(d => d.HasProblem);

    /// <summary>Groups with problems start expanded; that is where the repair work is.</summary>
    public bool IsExpanded => HasProblems;
}

/// <summary>
/// Page: device manager. User first: a class's devices, so each one can be told apart —
/// five USB host controllers or two network adapters do not show up distinguishable in
/// Windows' own tool.
/// </summary>
public sealed partial class DeviceManagerViewModel : InventoryPageViewModel
{
    private readonly INavigationService _navigation;
    private readonly DeviceDetailsViewModel _details;
    /// <summary>
    /// Holds every row from the last inventory, and filtering always starts from it so that hidden
    /// rows come back when filters loosen. It stays empty until Apply runs.
    /// </summary>
    private IReadOnlyList<DeviceItemViewModel> _all = Array.Empty<DeviceItemViewModel>();

    /// <summary>The device list, grouped by class — each group is a foldout.</summary>
    public ObservableCollection<DeviceGroupViewModel> Groups { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showNotPresent;
    [ObservableProperty] private bool _onlyProblems;
    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private bool _isEmpty;

    public DeviceManagerViewModel(IHardwareInventoryService inventory,
        INavigationService navigation, DeviceDetailsViewModel details,
        ILogger<DeviceManagerViewModel> logger)
        : base(inventory, logger)
    {
        _navigation = navigation;
        _details = details;
    }

    public override string Title => "Geräte-Manager";

    [RelayCommand]
    private Task OpenDetailsAsync(DeviceItemViewModel? item)
    {
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // Show receives the device and this page's type before navigation starts.
        _details.Show(item.Device, typeof(DeviceManagerViewModel));
        return _navigation.NavigateToAsync<DeviceDetailsViewModel>();
    }

    protected override void Apply(DeviceInventory inventory)
    {
        // Rows are built once per inventory, and later filter changes reuse them.
        _all = inventory.Devices.Select(d => new DeviceItemViewModel(d)).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var filtered = _all
            .Where(d => ShowNotPresent || d.Device.IsPresent)
            .Where(d => !OnlyProblems || d.HasProblem)
            .Where(d => d.Matches(SearchText))
            .ToList();

        // Regroup from scratch.
        Groups.Clear();
        // Groups by display class name ignoring case. Any group containing a problem device sorts
        // first, then groups sort by name, and rows within a group are ordered by device name.
        foreach (var group in filtered
                     .GroupBy(d => d.ClassName, StringComparer.CurrentCultureIgnoreCase)
                     .OrderByDescending(g => g.Any(d => d.HasProblem)) // problems first
                     .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            Groups.Add(new DeviceGroupViewModel(
                group.Key,
                group.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList()));
        }

        // True only when devices exist but the filters hide them all, for example 40 devices with
        // 0 shown. An empty inventory leaves this false.
        IsEmpty = _all.Count > 0 && filtered.Count == 0;
        var withProblems = filtered.Count(d => d.HasProblem);
        // For example, 12 of 40 devices shown in 3 classes with 1 problem gives "12 von 40 Geräten
        // angezeigt · 3 Klassen · 1 mit Problem".
        SummaryText = string.Create(CultureInfo.CurrentCulture,
            $"{filtered.Count} von {_all.Count} Geräten angezeigt · {Groups.Count} Klassen · {withProblems} mit Problem");
    }

    /// <summary>
    /// These generated change hooks rebuild the groups each time one of the three filter properties
    /// changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnShowNotPresentChanged(bool value) => ApplyFilter();
    partial void OnOnlyProblemsChanged(bool value) => ApplyFilter();
}
