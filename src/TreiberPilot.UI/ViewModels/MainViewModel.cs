/*
 * Backs the main window shell: it builds the main and footer navigation lists, derives version and
 * build text from the app info, and tracks the page being shown. Picking an item in either list
 * asks the navigation service to open that item's page type. The service's Navigated event then
 * sets CurrentPage and re-selects the matching item in both lists. The _syncingSelection flag
 * keeps that re-selection from starting a second navigation.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.UI.Services;

namespace TreiberPilot.UI.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly INavigationService _navigation;
    /// <summary>
    /// True only while OnNavigated writes the selection properties, so the change handlers know the
    /// change came from navigation and not from the user.
    /// </summary>
    private bool _syncingSelection;

    public MainViewModel(INavigationService navigation, IAppInfo appInfo)
    {
        _navigation = navigation;
        // Because CurrentPage and the selections follow this event, navigations started elsewhere
        // also update the shell.
        _navigation.Navigated += OnNavigated;

        MainItems = new ObservableCollection<NavigationItem>
        {
            new("Dashboard", "\uE80F", typeof(DashboardViewModel)),
            new("Treiberscan", "\uE895", typeof(DriverScanViewModel)),
            new("Treiber", "\uE8FD", typeof(DriverListViewModel)),
            new("Hardware", "\uE772", typeof(HardwareViewModel)),
            new("Geräte-Manager", "\uE7F4", typeof(DeviceManagerViewModel)),
            new("Backup", "\uE74E", typeof(BackupViewModel)),
            new("Wiederherstellung", "\uE777", typeof(RestoreViewModel)),
            new("Offline-Modus", "\uE709", typeof(OfflineModeViewModel)),
            new("Diagnose", "\uE90F", typeof(DiagnosticsViewModel)),
            new("Bluescreen", "\uE7BA", typeof(BlueScreenViewModel)),
            new("Gaming", "\uE7FC", typeof(GamingViewModel)),
            new("Verlauf", "\uE81C", typeof(HistoryViewModel)),
        };

        FooterItems = new ObservableCollection<NavigationItem>
        {
            new("Einstellungen", "\uE713", typeof(SettingsViewModel)),
            new("Lizenz", "\uE8D7", typeof(LicenseViewModel)),
            new("Über TreiberPilot", "\uE946", typeof(AboutViewModel)),
        };

        VersionText = $"Version {appInfo.InformationalVersion}";
        BuildLabel = appInfo.IsDevelopmentBuild ? "Entwicklungsbuild · nicht signiert" : "Signierter Release-Build";
    }

    public ObservableCollection<NavigationItem> MainItems { get; }
    public ObservableCollection<NavigationItem> FooterItems { get; }
    public string VersionText { get; }
    public string BuildLabel { get; }

    [ObservableProperty]
    public partial PageViewModel? CurrentPage { get; set; }

    [ObservableProperty]
    public partial NavigationItem? SelectedMainItem { get; set; }

    [ObservableProperty]
    public partial NavigationItem? SelectedFooterItem { get; set; }

    private void OnNavigated(object? sender, PageViewModel page)
    {
        CurrentPage = page;
        _syncingSelection = true;
        try
        {
            var type = page.GetType();
            // Matching uses the page's exact runtime type, so a footer page clears the main
            // selection, and a page in neither list clears both.
            SelectedMainItem = MainItems.FirstOrDefault(i => i.PageType == type);
            SelectedFooterItem = FooterItems.FirstOrDefault(i => i.PageType == type);
        }
        finally
        {
            // Resetting in finally keeps the flag from staying set if a setter throws, which would
            // stop all later user navigation.
            _syncingSelection = false;
        }
    }

    partial void OnSelectedMainItemChanged(NavigationItem? value)
    {
        // A null value, such as the selection being cleared in OnNavigated, never triggers
        // navigation.
        if (value is not null && !_syncingSelection)
        {
            // The returned task is discarded, so this handler returns without waiting for the page
            // to load.
            _ = _navigation.NavigateToAsync(value.PageType);
        }
    }

    partial void OnSelectedFooterItemChanged(NavigationItem? value)
    {
        if (value is not null && !_syncingSelection)
        {
            _ = _navigation.NavigateToAsync(value.PageType);
        }
    }
}
