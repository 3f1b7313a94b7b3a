/*
 * WPF code-behind for one table box on a query-design canvas, plus a helper that builds a
 * pick-a-column menu. Dragging the header moves the table by adding pointer deltas to the model's
 * Left and Top. The header handlers share _origPosition: mouse-down sets it, mouse-move reads it
 * and mouse-up clears it. Dragging a column onto a column of another table creates a reference
 * through Model.Parent. Each move or scroll sends PlaceDesignerReferencesMessage so the reference
 * lines can be redrawn.
 */
using TeldaVan.Controls;
using TeldaVan.Core;
using TeldaVan.Core.DesignerTools;
using TeldaVan.Core.QueryDesign;
using TeldaVan.Core.Utility;
using TeldaVan.GridView;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TeldaVan.QueryDesign
{
    /// <summary>
    /// Логика взаимодействия для QueryDesignTableControl.xaml
    /// </summary>
    public partial class QueryDesignTableControl : UserControl
    {
        /// <summary>
        /// Last pointer position relative to the enclosing Canvas during a header drag; null when
        /// no drag is in progress.
        /// </summary>
        Point? _origPosition;

        public QueryDesignTableControl()
        {
            // Runs before InitializeComponent so the XAML can use the filter-menu resources it
            // adds to Resources.
            TeldaVan.Core.Utility.WpfTools.CreateLocalFilterMenu(Resources);
            InitializeComponent();
        }

        /// <summary>
        /// Assumes the DataContext is a QueryDesignTable; any other type throws on access.
        /// </summary>
        public QueryDesignTable Model { get { return (QueryDesignTable)DataContext; } }

        void tableHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            UIElement elem = sender as UIElement;
            // Capture keeps move and up events coming to the header even when the pointer leaves
            // it.
            elem.CaptureMouse();

            _origPosition = e.GetPosition(elem.GetVisualParent<Canvas>());
        }

        private void tableHeaderMouseMove(object sender, MouseEventArgs e)
        {
            // Moves without a preceding header mouse-down are ignored.
            if (!_origPosition.HasValue) return;

            UIElement elem = sender as UIElement;
            Point point = e.GetPosition(elem.GetVisualParent<Canvas>());

            // Deltas are incremental: from (100,50) to (112,47), Left grows by 12 and Top shrinks
            // by 3, then the new point becomes the reference.
            Model.Left += point.X - _origPosition.Value.X;
            Model.Top += point.Y - _origPosition.Value.Y;
            _origPosition = point;

            Messenger.Default.Send(new PlaceDesignerReferencesMessage(Model.Parent));
        }

        private void tableheaderMouseUp(object sender, MouseButtonEventArgs e)
        {
            _origPosition = null;
            (sender as UIElement).ReleaseMouseCapture();
            // Positions are finalised only once the drag ends, not on every move.
            Model.Parent.FixPositions();
        }

        void colMouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement elem = (FrameworkElement)sender;
            QueryDesignColumn col = (QueryDesignColumn)elem.DataContext;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DoDragDrop returns only after the drag finishes, so the next two lines run after
                // the drop or cancel.
                DragDrop.DoDragDrop(elem, col, DragDropEffects.Copy);
                Model.Parent.SetDragColumn(col);
                // Clearing is queued at ApplicationIdle, so it runs after work already pending in
                // the dispatcher.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(Model.Parent.ClearDragDrop));
            }

        }

        private void colDragOver(object sender, DragEventArgs e)
        {
            QueryDesignColumn data = e.Data.GetData(typeof(QueryDesignColumn)) as QueryDesignColumn;

            if (data != null)
            {
                FrameworkElement elem = (FrameworkElement)sender;
                QueryDesignColumn col = (QueryDesignColumn)elem.DataContext;
                // The hovered column is recorded as the drop target even when it is in the same
                // table as the dragged column.
                Model.Parent.SetDropColumn(col);

                // Same-table targets return before Copy is set and the event is handled.
                if (object.ReferenceEquals(data.Table, col.Table))
                {
                    return;
                }

                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }

        }

        private void colDrop(object sender, DragEventArgs e)
        {
            QueryDesignColumn data = e.Data.GetData(typeof(QueryDesignColumn)) as QueryDesignColumn;
            if (data != null)
            {
                FrameworkElement elem = (FrameworkElement)sender;
                QueryDesignColumn col = (QueryDesignColumn)elem.DataContext;
                // The reference runs from the dragged column to the column dropped on.
                Model.Parent.AddReference(data, col);
            }
        }

        private void tabDataSelected(object sender, RoutedEventArgs e)
        {
            // The grid is given its DataContext only when the data tab is selected.
            grid.DataContext = ((QueryDesignTable)DataContext).DataModel;
        }

        private void thumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            QueryDesignTable col = (QueryDesignTable)DataContext;
            // Thumb deltas resize the data area by the same amounts, in both directions.
            col.DataWidth += e.HorizontalChange;
            col.DataHeight += e.VerticalChange;
        }

        /// <summary>
        /// A preview handler, so the table comes to the front before child elements handle the
        /// click.
        /// </summary>
        private void tablePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((QueryDesignTable)DataContext).BringToFront();
        }

        private void columnsScrolled(object sender, ScrollChangedEventArgs e)
        {
            Messenger.Default.Send(new PlaceDesignerReferencesMessage(Model.Parent));
        }

        private void colDragEnter(object sender, DragEventArgs e)
        {
            FrameworkElement elem = (FrameworkElement)sender;
            QueryDesignColumn col = (QueryDesignColumn)elem.DataContext;
        }

        private void colDragLeave(object sender, DragEventArgs e)
        {
            // Leaving a column clears the drop target, so a stale one is not kept.
            Model.Parent.SetDropColumn(null);
        }

        private void colFeedback(object sender, GiveFeedbackEventArgs e)
        {
            QueryDesignColumn col = ((FrameworkElement)sender).DataContext as QueryDesignColumn;
            if (col != null)
            {
                Model.Parent.SetDragColumn(col);
            }
        }

        private void colMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button release selects the column.
            if (e.ChangedButton != MouseButton.Left) return;
            FrameworkElement elem = (FrameworkElement)sender;
            QueryDesignColumn col = (QueryDesignColumn)elem.DataContext;
            col.SelectAndShow();
        }
    }

    public static class QueryDesignTool
    {
        /// <summary>
        /// Builds a two-level menu of tables and their columns and opens it below the button.
        /// Clicking a column passes its FullSqlName to setter.
        /// </summary>
        public static void FillTablesMenu(Button button, Action<string> setter, QueryDesignSubqueryModel model)
        {
            ContextMenu menu = new ContextMenu();

            foreach (QueryDesignTable table in model.Tables)
            {
                MenuItem tableMenu = new MenuItem() { Header = new TextBlock() { Text = table.NameOrAlias } };
                menu.Items.Add(tableMenu);

                foreach (QueryDesignColumn col in table.Columns)
                {
                    MenuItem colMenu = new MenuItem() { Header = new TextBlock() { Text = col.ColumnName } };
                    tableMenu.Items.Add(colMenu);
                    // Each iteration's col is a separate variable, so every item reports its own
                    // column.
                    colMenu.Click += (s, e) => { setter(col.FullSqlName); };
                }
            }

            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
