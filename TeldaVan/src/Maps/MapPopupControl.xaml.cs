/*
 * A popup control whose Text property passes straight through to the tbxData element that
 * InitializeComponent loads from the control's XAML.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Interaction logic for MapPopupControl.xaml
    /// </summary>
    public partial class MapPopupControl 
    {
        public MapPopupControl()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Text keeps no copy of its own, so text typed into tbxData is what a later get returns.
        /// </summary>
        public string Text
        {
            get { return tbxData.Text; }
            set { tbxData.Text = value; } 
        }
    }
}
