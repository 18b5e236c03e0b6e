/*
 * Sets up the main window: it sizes the window from the primary monitor's work area, switches the
 * sidebar between a normal and a compact layout as the height changes, applies a dark title bar
 * once the native window exists, and fades each new page into PageHost. _compactSidebar remembers
 * the layout last applied, so the sidebar is only rewritten when the compact decision flips.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TreiberPilot.UI.Services;
using TreiberPilot.UI.ViewModels;

namespace TreiberPilot.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until the first size change, so the first call always applies one layout;
    /// afterwards it holds the mode currently shown.
    /// </summary>
    private bool? _compactSidebar;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        FitToWorkArea();
        SizeChanged += (_, e) => ApplySidebarDensity(e.NewSize.Height);
        // SourceInitialized is raised once the native window handle exists, which title bar
        // changes need.
        SourceInitialized += (_, _) => WindowThemeHelper.ApplyDarkTitleBar(this, 0x0D1428u);
        // ContentControl has no content-changed event, so the descriptor watches PageHost.Content
        // and replays the entry animation on every page swap.
        DependencyPropertyDescriptor
            .FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
            .AddValueChanged(PageHost, (_, _) => AnimatePageIn());
    }

    /// <summary>
    /// Passt die Start- und Mindestgröße des Fensters an die Arbeitsfläche des Hauptmonitors an.
    /// </summary>
    private void FitToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        var (width, height, minWidth, minHeight) = WindowSizing.StartSize(workArea.Width, workArea.Height);
        MinWidth = minWidth;
        MinHeight = minHeight;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Schaltet die Sidebar-Dichte abhängig von der Fensterhöhe: im kompakten Modus rücken Logo-,
    /// Untertitel- und Footer-Abstände sowie die Navigationseinträge enger zusammen.
    /// </summary>
    private void ApplySidebarDensity(double windowHeight)
    {
        bool compact = WindowSizing.UseCompactSidebar(windowHeight);
        // Unchanged mode means nothing to do, so resizing within one band doesn't reassign
        // resources and margins on every SizeChanged.
        if (_compactSidebar == compact)
        {
            return;
        }

        _compactSidebar = compact;
        // Replacing the window-level resource entry reaches navigation items only where they
        // reference it as a dynamic resource.
        Resources["NavItemPadding"] = compact ? new Thickness(12, 5, 12, 5) : new Thickness(12, 10, 12, 10);
        SidebarHeader.Margin = compact ? new Thickness(22, 14, 16, 6) : new Thickness(22, 24, 16, 14);
        // The logo stays square: 28 by 28 when compact, 36 by 36 otherwise.
        SidebarLogo.Width = SidebarLogo.Height = compact ? 28 : 36;
        SidebarSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        SidebarHeaderLine.Margin = compact ? new Thickness(0, 12, 6, 0) : new Thickness(0, 22, 6, 0);
        SidebarFooter.Margin = compact ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 0, 16);
        SidebarFooterLine.Margin = compact ? new Thickness(22, 0, 22, 4) : new Thickness(22, 0, 22, 10);
        SidebarVersion.Margin = compact ? new Thickness(24, 6, 16, 0) : new Thickness(24, 12, 16, 0);
    }

    private void AnimatePageIn()
    {
        // Systemeinstellung „Animationen deaktiviert" – ohne Dekoration.
        if (!SystemParameters.ClientAreaAnimation)
            return;

        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(260);

        // Each call restarts the fade from 0 to 1 over 260 ms; BeginAnimation replaces any fade
        // still running from a previous page.
        PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = easing });

        // The slide only runs when PageHost already has a TranslateTransform; otherwise the page
        // just fades, rising from 10 units below to 0.
        if (PageHost.RenderTransform is TranslateTransform rise)
        {
            rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, duration) { EasingFunction = easing });
        }
    }
}
