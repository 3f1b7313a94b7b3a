/*
 * Dialog for choosing a connection to switch to, backed by a SwitchConnectionDialogModel in
 * DataContext. OK or a double click in the tree confirms with DialogResult true, and Cancel closes
 * without a result.
 */
namespace TeldaVan.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;
    using TeldaVan.Core.DialogModels;

    /// <summary>
    /// Interaction logic for SwitchConnectionWindow.xaml
    /// </summary>
    public partial class SwitchConnectionWindow : WindowBase
    {
        public SwitchConnectionWindow()
        {
            InitializeComponent();
        }

        public SwitchConnectionDialogModel Model
        {
            get
            {
                return (SwitchConnectionDialogModel)DataContext;
            }
        }

        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void treeDoubleClick(object sender, EventArgs e)
        {
            // A double click confirms only while the model allows switching; otherwise the dialog
            // stays open.
            if (Model.SwitchEnabled)
            {
                DialogResult = true;
                Close();
            }
        }

	}
}
