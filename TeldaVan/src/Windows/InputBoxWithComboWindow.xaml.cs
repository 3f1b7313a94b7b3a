/*
 * An input dialog that pairs a Message label with a combo box. Value reads and writes the combo
 * text and stores null as empty, Variants supplies the drop-down choices, and clicking OK sets
 * DialogResult to true.
 */
using System.Windows;
using System.Collections.Generic;

namespace TeldaVan.Windows
{
    public partial class InputBoxWithComboWindow : Themes.WindowBase
    {
        public InputBoxWithComboWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public string Message
        {
            get { return labMessage.Content.ToString(); }
            set { labMessage.Content = value; }
        }

        public string Value
        {
            get { return cbxValue.Text; }
            set { cbxValue.Text = value ?? ""; }
        }

        public IEnumerable<string> Variants
        {
            // Variants is write-only, and Value comes from the combo's Text, not from the selected
            // item.
            set { cbxValue.ItemsSource = value; }
        }
    }
}
