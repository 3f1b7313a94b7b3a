/*
 * Code-behind that only loads its XAML content; all behaviour comes from the markup and its
 * bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для ReplacementsControl.xaml
    /// </summary>
    public partial class ReplacementsControl : UserControl
    {
        public ReplacementsControl()
        {
            InitializeComponent();
        }
    }
}
