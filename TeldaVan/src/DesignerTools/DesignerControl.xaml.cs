/*
 * Hosts the designer canvas and places tables and the lines between them, using the bounds the
 * views actually rendered at. Requests arrive as MVVM Light messages or a DataContext change, and
 * each is queued on the dispatcher at ApplicationIdle so containers exist and are laid out before
 * they are measured. FillLayoutEngine walks the visual tree to feed each table's rectangle and
 * column heights into a LayoutEngine. PlaceTables then positions tables, or
 * GenerateReferencePoints routes references. _placeRefsRequired merges bursts of reference
 * requests into one pass. _placeTablesRequired keeps a table placement that found no canvas, and a
 * reference pass retries it.
 */
namespace TeldaVan.DesignerTools
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;
    using System.Linq;
    using System;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;
    using TeldaVan.Core.Utility;
    using TeldaVan.Core.DesignerTools;

    /// <summary>
    /// Логика взаимодействия для DesignerControl.xaml
    /// </summary>
    public partial class DesignerControl : UserControl
    {
        /// <summary>
        /// These dependency properties let XAML set or bind a reference context menu and a legend
        /// element. Both default to null.
        /// </summary>
        public static readonly DependencyProperty JoinControlMenuProperty = 
            DependencyProperty.Register("JoinControlMenu", typeof (ContextMenu), typeof (DesignerControl), new PropertyMetadata(default(ContextMenu)));

        public static readonly DependencyProperty LegendControlProperty =
            DependencyProperty.Register("LegendControl", typeof(object), typeof(DesignerControl), new PropertyMetadata(default(object)));

        /// <summary>
        /// Each request for a reference pass sets this flag, and the first queued pass that runs
        /// clears it, so a burst of requests leads to one layout.
        /// </summary>
        private bool _placeRefsRequired;
        /// <summary>
        /// Holds a table placement that could not run because the canvas was not built yet.
        /// PlaceReferences retries it and clears it once it succeeds. Only the latest such request
        /// is kept.
        /// </summary>
        private PlaceDesignerTablesMessage _placeTablesRequired;

        public DesignerControl()
        {
            // Added before InitializeComponent so the resource already exists while the XAML
            // loads.
            Resources["ThisControl"] = this;

            InitializeComponent();

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<PlaceDesignerReferencesMessage>(this, InvokePlaceReferences);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<PlaceDesignerTablesMessage>(this, InvokePlaceAddedTables);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TeldaVan.Core.Diagrams.RelayoutDiagramMessage>(this, InvokeRelayout);
        }

        /// <summary>
        /// Lays out all tables of the diagram shown here again, now that their sizes are known.
        /// </summary>
        private void InvokeRelayout(TeldaVan.Core.Diagrams.RelayoutDiagramMessage obj)
        {
            // Messages for another designer, or ones that arrive before a DataContext is set, are
            // ignored. Otherwise every table goes through the same deferred placement used for
            // newly added tables.
            if (obj.Diagram == null || Model == null || obj.Diagram.Designer != Model)
            {
                return;
            }

            InvokePlaceAddedTables(new PlaceDesignerTablesMessage(Model, Model.TablesBase));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            
            // A new non-null DataContext queues a reference pass. The null message means
            // PlaceReferences skips its designer check.
            if (e.Property.Name == "DataContext" && DataContext != null)
            {
                InvokePlaceReferences(null);
            }
        }

        public DesignerViewModelBase Model
        {
            get { return (DesignerViewModelBase) DataContext; }
        }

        private void InvokePlaceAddedTables(PlaceDesignerTablesMessage obj)
        {
            // Queued at ApplicationIdle so new items have containers with a finished layout before
            // their bounds are read. The bool returned by PlaceAddedTables is discarded here.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                                        new Action(() => PlaceAddedTables(obj)));
        }

        private bool PlaceAddedTables(PlaceDesignerTablesMessage obj)
        {
            if (Model != obj.Designer)
            {
                return false;
            }
            
            LayoutEngine engine = FillLayoutEngine();
            
            // No canvas exists yet, so the request is stored for PlaceReferences to retry.
            if (engine == null)
            {
                _placeTablesRequired = obj;
                return false;
            }

            engine.PlaceTables(obj.Tables);
            // Moving tables moves the ends of the references, so a reference pass is queued
            // afterwards.
            InvokePlaceReferences(null);

            return true;
        }

        private T GetParent<T>(Type parentType, DependencyObject dependencyObject) where T : DependencyObject
        {
            // Walks up visual parents until one whose exact runtime type equals parentType. A
            // subclass does not match, and the caller must be sure such an ancestor exists.
            DependencyObject res = VisualTreeHelper.GetParent(dependencyObject);
            
            if (res.GetType() == parentType)
            {
                return (T)res;
            }
            
            return GetParent<T>(parentType, res);
        }

        private void InvokePlaceReferences(PlaceDesignerReferencesMessage obj)
        {
            _placeRefsRequired = true;
            
            // Each call queues its own callback. If three calls arrive before idle, the first
            // callback does the layout and the other two stop at the flag check.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                                        new Action(() => PlaceReferences(obj)));
        }

        private LayoutEngine FillLayoutEngine()
        {
            // Returns null while the template has not yet produced the canvas, and callers treat
            // that as not ready.
            DesignerCanvas cnv = DesignerScrollViewer.FindVisualChildren<DesignerCanvas>().FirstOrDefault();
            
            if (cnv == null)
            {
                return null;
            }

            // The nearest ancestor of exact type ItemsControl supplies the containers for the
            // table items.
            ItemsControl tblICont = GetParent<ItemsControl>(typeof (ItemsControl), cnv);

            LayoutEngine engine = new LayoutEngine(LayoutEngine.LayoutAlgorithm.Polygonal);
            
            foreach (var designerTable in Model.TablesBase)
            {
                DependencyObject tbl = tblICont.ItemContainerGenerator.ContainerFromItem(designerTable);

                // Bounds are read in the container's own coordinates and moved into canvas
                // coordinates for the table rectangle. The column positions below stay relative to
                // the table container.
                Rect curretnRect = VisualTreeHelper.GetDescendantBounds((Visual) tbl);
                Rect realCurrentRect = ((Visual) tbl).TransformToAncestor(cnv).TransformBounds(curretnRect);

                LayoutTable ltable = engine.AddTable(designerTable, realCurrentRect);

                ItemsControl colCont = ((Visual) tbl).GetVisualChild<ItemsControl>();

                foreach (var designerColumn in designerTable.ColumnsBase)
                {
                    DependencyObject col = colCont.ItemContainerGenerator.ContainerFromItem(designerColumn);

                    // A column with no container is anchored at half the table's height.
                    if (col == null)
                    {
                        ltable.AddColumnY(curretnRect.Height / 2);
                    }
                    else
                    {
                        Rect colCurrentRect = VisualTreeHelper.GetDescendantBounds((Visual) col);
                        Rect realColCurrentRect = ((Visual) col).TransformToAncestor((Visual) tbl).TransformBounds(colCurrentRect);

                        // Anchors the column at its vertical centre, clamped between 0 and the
                        // table height minus 32. For a 200-high table, a column at top 180 with
                        // height 20 gives 190, clamped to 168. One at top -30 gives -20, clamped
                        // to 0.
                        double ypos = realColCurrentRect.Top + realColCurrentRect.Height/2;

                        if (ypos < 0)
                        {
                            ypos = 0;
                        }

                        if (ypos > (curretnRect.Height - 32))
                        {
                            ypos = curretnRect.Height - 32;
                        }
                        
                        ltable.AddColumnY(ypos);
                    }
                }
            }

            foreach (var designerReferenceBase in Model.ReferencesBase)
            {
                engine.AddReference(designerReferenceBase);
            }
            
            return engine;
        }

        private void PlaceReferences(PlaceDesignerReferencesMessage obj)
        {
            // A null message skips the designer check, and a message for another designer is
            // ignored.
            if (obj != null && obj.Diagram != Model)
            {
                return;
            }

            if (!_placeRefsRequired)
            {
                return;
            }

            _placeRefsRequired = false;

            // Any exception while reading bounds or generating points is swallowed, and the
            // references stay as they were. If no canvas is found the method returns at once, so
            // the pending table placement below is not retried in that pass.
            try
            {

                LayoutEngine engine = FillLayoutEngine();

                if (engine == null)
                {
                    return;
                }

                engine.GenerateReferencePoints();
            }
            catch
            {
            }

            // Called directly because this already runs at idle. On success it queues another
            // reference pass for the moved tables.
            if (_placeTablesRequired != null && PlaceAddedTables(_placeTablesRequired))
            {
                _placeTablesRequired = null;
            }
        }

        private void canvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            Model.OnDiagramClick();
        }

        private void canvasLoaded(object sender, RoutedEventArgs e)
        {
            DesignerCanvas c = sender as DesignerCanvas;
            // Hands the loaded canvas to the zoom box. Sender is null here if it is not a
            // DesignerCanvas.
            zoomBox.TaregtCanvas = c;
        }

        public ContextMenu JoinControlMenu
        {
            get { return (ContextMenu) GetValue(JoinControlMenuProperty); }
            set { SetValue(JoinControlMenuProperty, value); }
        }

        public object LegendControl
        {
            get { return GetValue(LegendControlProperty); }
            set { SetValue(LegendControlProperty, value); }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected table is passed on. A change that only removes a
            // selection is ignored.
            if (e.AddedItems.Count == 0)
            {
                return;
            }

            Model.OnTableClick((DesignerTableBase) e.AddedItems[0]);
        }
    }
}
