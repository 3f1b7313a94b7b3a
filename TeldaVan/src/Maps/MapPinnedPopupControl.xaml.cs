/*
 * Popup content for a pinned map marker: its grid shows the marker's Info, and the close button
 * passes closing back to the marker model instead of handling it in the control.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Interaction logic for MapPinnedPopupControl.xaml
    /// </summary>
    public partial class MapPinnedPopupControl : UserControl
    {
        GMapPinnedInfoMarker _model;

        public MapPinnedPopupControl(GMapPinnedInfoMarker model)
        {
            InitializeComponent();
            _model = model;
            dataGrid.ItemsSource = model.Info;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            _model.Close();
        }
    }
}
