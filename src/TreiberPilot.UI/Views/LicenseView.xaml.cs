/*
 * Code-behind for the license screen; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using TreiberPilot.UI.ViewModels;

namespace TreiberPilot.UI.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
