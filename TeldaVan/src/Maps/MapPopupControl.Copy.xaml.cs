/*
 * Small popup control whose Text property reads and writes the tbxData text box directly, keeping
 * no copy of the text of its own.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Interaction logic for MapPopupControl.xaml
    /// </summary>
    public partial class MapPopupControl : UserControl
    {
        public MapPopupControl()
        {
            InitializeComponent();
        }

        public string Text
        {
            get
            {
                return tbxData.Text;
            }
            set
            {
                tbxData.Text = value;
            }
        }


    }
}
