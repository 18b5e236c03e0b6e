/*
 * Code-behind for the offline mode view; it only loads its markup.
 */
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

public partial class OfflineModeView : UserControl
{
    public OfflineModeView()
    {
        InitializeComponent();
    }
}
