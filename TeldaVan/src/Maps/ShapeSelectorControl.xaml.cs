namespace TeldaVan.Maps
{
    using System.Windows.Controls;

    /// <summary>
    /// Zobrazuje kontrolu pro editaci tvaru bodů
    /// </summary>
    public partial class ShapeSelectorControl 
        : UserControl
    {
        //
        // constructors
        //
        public ShapeSelectorControl()
        {
            // Loads the XAML-defined layout; named elements from the markup are null until this
            // has run.
            InitializeComponent();
        }
    }
}
