/*
 * Hosts the map content view; its constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
namespace TeldaVan.Maps
{
    using System.Windows.Controls;

    /// <summary>
    /// Zobrazuje obsah mapy
    /// </summary>
    public partial class MapContentControl 
        : UserControl
    {
        //
        // constructros
        //
        public MapContentControl()
        {
            InitializeComponent();
        }
    }
}
