/*
 * Handles the pointer on one table view of the designer. Dragging the header moves the table by
 * changing the model's Left and Top, sends a reference placement message at each step, and fixes
 * positions on release. _origPosition holds the last pointer point in canvas coordinates and is
 * non-null only between header press and release. Dragging a column starts a drag carrying a
 * DragDropWrapper, and a column on another table accepts it, adding a reference from the dragged
 * column to the target. The context menu is rebuilt for the table each time it opens.
 */
namespace TeldaVan.DesignerTools
{
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using TeldaVan.Core.Utility;
    using System;
    using System.Windows.Threading;
    using Core;
    using TeldaVan.Core.AppObjects;
    using TeldaVan.Core.DesignerTools;
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Логика взаимодействия для DesignerTableControl.xaml
    /// </summary>
    public partial class DesignerTableControl : UserControl
    {
        public DesignerTableControl()
        {
            InitializeComponent();
        }

        public DesignerTableBase Model
        {
            get { return (DesignerTableBase) DataContext; }
        }

        private Point? _origPosition;

        private void tableHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
           
            UIElement el = sender as UIElement;

            // Capturing the mouse keeps move and up events coming to the header when a fast drag
            // leaves it. The point is taken relative to the parent Canvas rather than the header,
            // because the header's own position changes as the table moves.
            el.CaptureMouse();

            _origPosition 
                = e.GetPosition(el.GetVisualParent<Canvas>());
        }

        private void tableHeaderMouseMove(object sender, MouseEventArgs e)
        {
            if (_origPosition == null)
            {
                return;
            }

            UIElement el = sender as UIElement;

            Point cpos = e.GetPosition(el.GetVisualParent<Canvas>());

            // Only the change since the last event is applied. Going from (100, 40) to (112, 35)
            // adds 12 to Left and -5 to Top, and (112, 35) becomes the new reference point.
            Model.Left += cpos.X - _origPosition.Value.X;
            Model.Top += cpos.Y - _origPosition.Value.Y;

            _origPosition = cpos;

            Messenger.Default.Send(new PlaceDesignerReferencesMessage(Model.DesignerBase));
        }

        private void tableheaderMouseUp(object sender, MouseButtonEventArgs e)
        {
            _origPosition = null;

            (sender as UIElement).ReleaseMouseCapture();
            Model.DesignerBase.FixPositions();
        }

        private void colMouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement el = (FrameworkElement) sender;
            
            DesignerColumnBase col = (DesignerColumnBase) el.DataContext;
            
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DoDragDrop returns only when the drag ends, and colFeedback keeps setting the
                // drag column during it. Afterwards ClearDragDrop is queued at ApplicationIdle, so
                // it runs after pending input and rendering.
                DragDrop.DoDragDrop(el, new DragDropWrapper(col), DragDropEffects.Copy);

                Model.DesignerBase.SetDragColumn(col);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                                           new Action(
                                                               Model.DesignerBase.ClearDragDrop));    
            }
        }

        /// <summary>
        /// Gives the dragged column its own data type, so the column drop handlers recognise only
        /// drags started from a column view. Other drag data yields null.
        /// </summary>
        public class DragDropWrapper
        {
            public readonly DesignerColumnBase Column;

            public DragDropWrapper(DesignerColumnBase column)
            {
                Column = column;
            }
        }

        private void colDragOver(object sender, DragEventArgs e)
        {
            DragDropWrapper w = e.Data.GetData(typeof (DragDropWrapper)) as DragDropWrapper;
            
            if (w != null)
            {
                FrameworkElement el = (FrameworkElement) sender;
                DesignerColumnBase col = (DesignerColumnBase) el.DataContext;

                // The drop column is set for any column drag. Copy is shown and the event handled
                // only when the target belongs to another table.
                Model.DesignerBase.SetDropColumn(col);
                
                if (w.Column.TableBase != col.TableBase)
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            }
        }

        private void colDrop(object sender, DragEventArgs e)
        {
            DragDropWrapper w = e.Data.GetData(typeof (DragDropWrapper)) as DragDropWrapper;
            
            if (w != null)
            {
                FrameworkElement el = (FrameworkElement) sender;
                DesignerColumnBase col = (DesignerColumnBase) el.DataContext;

                Model.DesignerBase.AddReferenceBase(w.Column, col);
            }
        }

        /// <summary>
        /// As a preview event, this brings the table to the front and reports the click even when
        /// an inner element handles the mouse-down.
        /// </summary>
        private void tablePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DesignerTableBase t = Model;
            t.BringToFront();

            t.OnClick();
        }

        private void columnsScrolled(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling moves the column rows inside the table, so the reference anchors must be
            // computed again.
            Messenger.Default.Send(new PlaceDesignerReferencesMessage(Model.DesignerBase));
        }

        private void colDragEnter(object sender, DragEventArgs e)
        {
            FrameworkElement el = (FrameworkElement) sender;
            DesignerColumnBase col = (DesignerColumnBase) el.DataContext;
        }

        private void colDragLeave(object sender, DragEventArgs e)
        {
            Model.DesignerBase.SetDropColumn(null);
        }

        private void colFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // GiveFeedback is raised on the drag source repeatedly while the drag runs.
            DesignerColumnBase col = ((FrameworkElement) sender).DataContext as DesignerColumnBase;

            if (col == null)
            {
                return;
            }

            Model.DesignerBase.SetDragColumn(col);
        }

        private void colMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            DesignerColumnBase col = (DesignerColumnBase) ((StackPanel) sender).DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The same menu resource serves every opening. Its items are trimmed with
            // DeleteMenuItemsAfterSeparator before MenuBuilder appends items for the table under
            // the sender.
            ContextMenu cm = (ContextMenu)Resources["buttonMenu"];

            DesignerTableBase table = ((FrameworkElement)sender).DataContext as DesignerTableBase;

            MenuBuilder m = new MenuBuilder();
            cm.Items.DeleteMenuItemsAfterSeparator();
            
            m.AddObject(table, false);
            m.GetMenuItems(cm.Items);
        }
    }
}
