using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

/// <summary>
/// The branded replacement for <see cref="MessageBox"/>.
///
/// Centred on the main window rather than the screen. The main window is dimmed
/// behind it so the dialog has clear modal ownership; if the main window is not
/// available the dialog falls back to screen-centre.
/// </summary>
public partial class AppDialog : Window
{
    public AppDialog(string title, string message, AppDialogKind kind, string primaryText = "OK", string? secondaryText = null)
    {
        InitializeComponent();

        Title = title;
        AutomationProperties.SetName(this, title);
        TitleText.Text = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;

        if (secondaryText is null)
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
            // A lone information dialog dismisses on Escape too.
            PrimaryButton.IsCancel = true;
            // The XAML margin only spaces it from the secondary button. Without the secondary
            // button, zeroing it keeps the button flush right.
            PrimaryButton.Margin = new Thickness(0);
        }
        else
        {
            SecondaryButton.Content = secondaryText;
        }

        ApplyKind(kind);

        // Cap the message box to ~60 % of the work area so a long message
        // scrolls instead of pushing Yes/No off-screen.
        MessageScroller.MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height * 0.6);

        // Focus starts on the secondary button when there is one, otherwise on the primary.
        Loaded += (_, _) => (secondaryText is null ? PrimaryButton : SecondaryButton).Focus();
    }

    /// <summary>Shows a branded dialog and returns whether the primary action was chosen.</summary>
    public static bool Show(string title, string message, AppDialogKind kind, string primaryText = "OK", string? secondaryText = null)
    {
        var dialog = new AppDialog(title, message, kind, primaryText, secondaryText);
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        Border? backdrop = null;

        // CenterOwner needs a visible owner, so without one the dialog switches to screen centre.
        if (mainWindow is not null && mainWindow.IsVisible)
        {
            dialog.Owner = mainWindow;

            // Dimming is only added when the main window's content is a Grid. Other content still
            // gets an owned dialog, just without the backdrop.
            if (mainWindow.Content is Grid host)
            {
                // Alpha 140 of 255 is roughly 55 % opacity.
                backdrop = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(140, 5, 8, 20)),
                    IsHitTestVisible = true
                };
                // Math.Max(1, …) is used because a Grid with no definitions still has one implicit
                // row and column, so the backdrop covers the whole window.
                Grid.SetRowSpan(backdrop, Math.Max(1, host.RowDefinitions.Count));
                Grid.SetColumnSpan(backdrop, Math.Max(1, host.ColumnDefinitions.Count));
                // The high z-index draws the backdrop above the host's other children.
                Panel.SetZIndex(backdrop, 1000);
                host.Children.Add(backdrop);
            }
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        try
        {
            // ShowDialog returns bool?. A null result counts as not choosing the primary action.
            return dialog.ShowDialog() == true;
        }
        finally
        {
            // Runs even if ShowDialog throws, so the main window is never left dimmed. The Parent
            // check skips a backdrop that was never added or is already gone.
            if (backdrop?.Parent is Grid grid)
                grid.Children.Remove(backdrop);
        }
    }

    private void ApplyKind(AppDialogKind kind)
    {
        // Unknown kinds fall back to the Confirm look.
        var (glyph, tint) = kind switch
        {
            AppDialogKind.Confirm     => ("\uE9CE", Color.FromRgb(140, 128, 255)),
            AppDialogKind.Information => ("\uE946", Color.FromRgb( 20, 200, 232)),
            AppDialogKind.Error       => ("\uEA39", Color.FromRgb(240, 100, 117)),
            _ => ("\uE9CE", Color.FromRgb(140, 128, 255))
        };

        IconGlyph.Text = glyph;
        IconGlyph.Foreground = new SolidColorBrush(tint);
        // Alpha 41 is about a 16 % tint fill, and the border at 128 is about 50 %.
        IconCircle.Background = new SolidColorBrush(Color.FromArgb(41, tint.R, tint.G, tint.B));
        IconCircle.BorderBrush = new SolidColorBrush(Color.FromArgb(128, tint.R, tint.G, tint.B));
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // WindowStyle None has no title bar, so the header drags the window. DragMove throws
        // unless the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and becomes the value ShowDialog returns.
    /// </summary>
    private void OnPrimary(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnSecondary(object sender, RoutedEventArgs e) => DialogResult = false;
}
