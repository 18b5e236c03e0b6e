/*
 * Code-behind for the restore view; it only loads its markup.
 */
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
    }
}
