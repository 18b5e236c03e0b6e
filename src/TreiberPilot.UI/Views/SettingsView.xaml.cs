/*
 * Code-behind for the settings view; it only loads its markup.
 */
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
