using System.Windows;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Asks for the values of a designer's parameters (DesignerParametersViewModel.Parameters,
    /// each ActualValue) before a run.
    /// </summary>
    public partial class ParametersWindow : Themes.WindowBase
    {
        public ParametersWindow()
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
