/*
 * Dialog for picking a table reference from a tree, bound to a ChooseReferenceViewModel in
 * DataContext. The tree's selection is copied into the model, and OK closes with DialogResult
 * true.
 */
namespace TeldaVan.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;
    using TeldaVan.Core.Relations;

    /// <summary>
    /// Interaction logic for ChooseReferenceWindow.xaml
    /// </summary>
    public partial class ChooseReferenceWindow : WindowBase
    {
        public ChooseReferenceWindow()
        {
            InitializeComponent();
        }


        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public ChooseReferenceViewModel Model
        {
            get { return (ChooseReferenceViewModel)DataContext; }
        }

        void tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Any selected node that is not a TableDataItem sets SelectedValue to null.
            Model.SelectedValue = tree.SelectedValue as ChooseReferenceViewModel.TableDataItem;
        }
    }
}
