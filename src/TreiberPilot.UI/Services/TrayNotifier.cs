/*
 * Wraps a WinForms NotifyIcon that becomes visible with the first balloon message. A left click, a
 * click on the balloon or the "open" menu item calls the supplied callback. The "close" menu item
 * only raises Closed; the owner decides what to do next and must call Dispose.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TreiberPilot.UI.Services;

/// <summary>
/// Symbol im Infobereich der Taskleiste: zeigt Hinweise als Sprechblase und führt per Klick
/// oder Kontextmenü zurück ins Hauptfenster.
/// </summary>
public sealed class TrayNotifier : IDisposable
{
    private readonly NotifyIcon _icon;
    private bool _disposed;

    public TrayNotifier(Action onOpen)
    {
        ArgumentNullException.ThrowIfNull(onOpen);

        _icon = new NotifyIcon
        {
            Text = "TreiberPilot – Wartung",
            Icon = LoadIcon()
        };

        _icon.BalloonTipClicked += (_, _) => onOpen();
        // Only the left button opens the window; the right button is left to the context menu.
        _icon.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                onOpen();
            }
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("TreiberPilot öffnen", null, (_, _) => onOpen());
        // Raises only the event, without hiding or disposing the icon itself.
        menu.Items.Add("Schließen", null, (_, _) => Closed?.Invoke(this, EventArgs.Empty));
        _icon.ContextMenuStrip = menu;
    }

    /// <summary>Menüpunkt „Schließen" gewählt.</summary>
    public event EventHandler? Closed;

    /// <summary>Meldung als Sprechblase anzeigen.</summary>
    public void Show(string title, string text)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Das Symbol wird erst mit dem ersten Hinweis sichtbar.
        _icon.Visible = true;
        // The timeout is in milliseconds; Windows may show the balloon for a different length of
        // time.
        _icon.ShowBalloonTip(15000, title, text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The icon is hidden before disposal so it leaves the notification area at once. The menu
        // and the icon image are owned here and disposed with it.
        _disposed = true;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Icon?.Dispose();
        _icon.Dispose();
    }

    private static Icon LoadIcon()
    {
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Resources/TreiberPilot.ico"));
        if (resource is null)
        {
            // A copy of the system icon is returned, because Dispose disposes whatever icon is
            // set.
            return (Icon)SystemIcons.Application.Clone();
        }

        using var stream = resource.Stream;
        // The icon is loaded at the system's small-icon size from the resource stream, which is
        // closed once the icon is built.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }
}
