using System.Windows;
using System.Windows.Interop;

namespace TreiberPilot.UI.Services;

/// <summary>
/// Dunkle Titelleiste und Titelfarbe eines Fensters über DWM, passend zum dunklen Design.
/// </summary>
public static class WindowThemeHelper
{
    // DWMWINDOWATTRIBUTE-Werte aus <dwmapi.h>.
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaCaptionColor = 35;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Schaltet die Titelleiste dunkel und setzt ihre Farbe.</summary>
    /// <param name="captionColorRgb">Farbe als 0xRRGGBB; Windows erwartet 0x00BBGGRR.</param>
    public static void ApplyDarkTitleBar(Window window, uint captionColorRgb)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the window has a native handle there is nothing to set, and the call does
        // nothing.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        int dark = 1;
        // Return values are not checked; a failing call leaves the title bar unchanged.
        DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));

        uint r = (captionColorRgb >> 16) & 0xFF, g = (captionColorRgb >> 8) & 0xFF, b = captionColorRgb & 0xFF;
        // Swaps red and blue for COLORREF: 0x1E2A3B becomes 0x3B2A1E.
        int colorRef = (int)((b << 16) | (g << 8) | r);
        DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref colorRef, sizeof(int));
    }
}
