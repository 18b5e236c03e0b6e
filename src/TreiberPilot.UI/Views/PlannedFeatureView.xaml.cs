/*
 * Code-behind for the planned feature view; it only loads its markup.
 */
using System.Windows.Controls;

namespace TreiberPilot.UI.Views;

public partial class PlannedFeatureView : UserControl
{
    public PlannedFeatureView()
    {
        InitializeComponent();
    }
}
