/*
 * Registers the window as the thisWindow resource before loading its XAML, so that markup can
 * refer to the window by that key.
 */
using System.Windows.Controls;
using TeldaVan.Core.DialogModels;
using TeldaVan.Themes;

namespace TeldaVan.Windows
{
    public partial class EditLocalTableWindow : WindowBase
    {
        public EditLocalTableWindow()
        {
            this.Resources["thisWindow"] = this;
            InitializeComponent();
        }
    }
}
