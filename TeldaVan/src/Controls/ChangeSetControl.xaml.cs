/*
 * Code-behind for a list control that, whenever a ListView changes size, shares its width equally
 * among the GridView's columns.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Controls
{
    using GridView = System.Windows.Controls.GridView;

    /// <summary>
    /// Interaction logic for ChangeSetControl.xaml
    /// </summary>
    public partial class ChangeSetControl : UserControl
    {
        public ChangeSetControl()
        {
            InitializeComponent();
        }

        private void lsvResize(object sender, SizeChangedEventArgs e)
        {
            var lv = sender as ListView;
            if (lv == null) return;
            var gv = lv.View as GridView;
            if (gv == null) return;

            // Sets aside 35 pixels before dividing. For example, an 835-wide list with 4 columns
            // gives each column (835 - 35) / 4 = 200.
            var workingWidth = lv.ActualWidth - 35; 
            var width = workingWidth / gv.Columns.Count;
            for (int i = 0, ii = gv.Columns.Count; i < ii; i++)
            {
                gv.Columns[i].Width = width;
            }
        }
    }
}
