using System.Windows;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Chooses the map's tile provider or WMS layer (MapProviderDialogModel).
    /// </summary>
    public partial class MapProviderWindow : Themes.WindowBase
    {
        public MapProviderWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
