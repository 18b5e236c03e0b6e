/*
 * Code-behind for the device manager screen; it only loads markup.
 */
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

public partial class DeviceManagerView : UserControl
{
    public DeviceManagerView()
    {
        InitializeComponent();
    }
}
