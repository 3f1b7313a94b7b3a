/*
 * Lets the user choose which grid columns are active and in what order, working on the
 * ChooseColumnsViewModel held in DataContext. The button handlers read the active-columns list box
 * and pass removal, moves, reset and sorting to the model. After a move, the window only restores
 * the selection.
 */
namespace TeldaVan.Windows
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;
    using TeldaVan.Core;
    using TeldaVan.Core.GridView;
    
    /// <summary>
    /// Interaction logic for ChooseColumnsWindow.xaml
    /// </summary>
    public partial class ChooseColumnsWindow : WindowBase
    {
        public ChooseColumnsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws InvalidCastException if DataContext holds another type.
        /// </summary>
        ChooseColumnsViewModel Model
        {
            get
            {
                return (ChooseColumnsViewModel) DataContext;
            }
        }

        void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first so the loop runs over a fixed snapshot even if
            // SetActive changes the list box items.
            var lst = lbxActiveColumns.SelectedItems.OfType<ChooseColumnsViewModel.ActiveColumnItem>().ToList();

            foreach (var item in lst)
            {
                Model.SetActive(item.Path, false);
            }
        }

        void MoveItem(int d)
        {
            var selectedColumn = lbxActiveColumns.SelectedItem as ChooseColumnsViewModel.ActiveColumnItem;
            if (selectedColumn != null)
            {
                // Blocks moves past either end: index 0 with d = -1 targets -1, and index 4 of 5
                // with d = +1 targets 5, so both do nothing.
                if (lbxActiveColumns.SelectedIndex + d >= 0 && lbxActiveColumns.SelectedIndex + d < Model.ActiveColumns.Count)
                {
                    var i = lbxActiveColumns.SelectedIndex;
                    Model.Move(selectedColumn, d);
                    // Reselects the moved column at its new index i + d.
                    lbxActiveColumns.SelectedIndex = i + d;
                    lbxActiveColumns.ScrollIntoView(lbxActiveColumns.SelectedItem);
                }
            }
        }

        void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveItem(-1);
        }

        void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveItem(+1);
        }

        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void btnReset_Click(object sender, RoutedEventArgs e)
        {
            Model.Reset();
        }

        void btnSort_Click(object sender, RoutedEventArgs e)
        {
            Model.SortColumns();
        }
    }
}
