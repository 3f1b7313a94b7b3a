/*
 * Adds sorting, selection, copy, drag and type-to-search behaviour to WPF list views through
 * attached properties, whose change callbacks hook or unhook event handlers on the list they are
 * set on. Sorting starts when EnableGridViewSort is set: a click on a column header resolves a
 * property name, rewrites the view's sort descriptions and redraws that header's arrow glyph, and
 * the sort column property wipes the glyph of the column it replaces. IsAppObjectList turns
 * selected rows into AppObject lists that feed the tool view model, the global selection, the
 * clipboard, deletion and drag-and-drop. One static drag start point is shared by every list with
 * these handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.TreeModel;
using System.ComponentModel;
using System.Windows.Shapes;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ContentModels;
using System.Windows.Data;
using System.Windows.Input;
using TeldaVan.Controls;

namespace TeldaVan.Behaviours
{
	using GridView = System.Windows.Controls.GridView;

	public class ListViewBehaviour
	{
		/// <summary>
		/// Per-column name of the property to sort by; when it is null or empty, the column's
		/// DisplayMemberBinding path is used instead.
		/// </summary>
		public static DependencyProperty GridViewSortPropertyNameProperty=DependencyProperty.RegisterAttached("GridViewSortPropertyName",typeof(string),typeof(App),new UIPropertyMetadata(null));

        /// <summary>
        /// The column a GridView is currently sorted by; on every change the previously stored
        /// column gets its glyph made invisible.
        /// </summary>
        public static DependencyProperty CurrentSortColumnProperty=DependencyProperty.RegisterAttached("CurrentSortColumn",typeof(GridViewColumn),typeof(App),
            new UIPropertyMetadata(null,CurrentSortColumnChanged));

        /// <summary>
        /// Turns header-click sorting on or off for a ListView; default false.
        /// </summary>
        public static DependencyProperty EnableGridViewSortProperty = DependencyProperty.RegisterAttached("EnableGridViewSort", typeof(bool),
            typeof(App), new UIPropertyMetadata(false, EnableGridViewSortChanged));

        /// <summary>
        /// Where the left button went down in a list's coordinates, or null when no drag may start;
        /// set in PreviewMouseDown and read in MouseMove.
        /// </summary>
        private static Point? dragStartPoint;

		public static string GetGridViewSortPropertyName(GridViewColumn gvc)
		{
            return (string)gvc.GetValue(GridViewSortPropertyNameProperty);
		}

		public static void SetGridViewSortPropertyName(GridViewColumn gvc,string n)
		{
            gvc.SetValue(GridViewSortPropertyNameProperty, n);
		}

        public static GridViewColumn GetCurrentSortColumn(GridView gv)
        {
            return (GridViewColumn)gv.GetValue(CurrentSortColumnProperty);
        }

        public static void SetCurrentSortColumn(GridView gv,GridViewColumn value)
        {
            gv.SetValue(CurrentSortColumnProperty, value);
        }

        public static void CurrentSortColumnChanged(object sender,DependencyPropertyChangedEventArgs e)
        {
            // OldValue is null on the first assignment, so nothing is cleared then.
            GridViewColumn gvc = e.OldValue as GridViewColumn;
            if (gvc != null)
            {
                CurrentSortColumnSetGlyph(gvc, null);
            }
        }

        /// <summary>
        /// A null list means draw an invisible placeholder arrow; a list means draw a gray arrow
        /// for the direction of its first sort description.
        /// </summary>
        public static void CurrentSortColumnSetGlyph(GridViewColumn gvc,ListView lv)
        {
            ListSortDirection direction;
            Brush brush;
            // A transparent fill still gives the arrow its size, so unsorted headers keep the same
            // height as the sorted one.
            if (lv == null)
            {
                direction = ListSortDirection.Ascending;
                brush = Brushes.Transparent;
            }
            else
            {
                SortDescriptionCollection sdc = lv.Items.SortDescriptions;
                // With no sort on the list, the header keeps whatever template it already has.
                if (sdc == null || sdc.Count<1)
                {
                    return;
                }

                direction = sdc[0].Direction;
                brush = Brushes.Gray;
            }

            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(Path));
            arrow.Name = "arrow";
            arrow.SetValue(Shape.StrokeThicknessProperty, 1.0);
            arrow.SetValue(Shape.FillProperty, brush);
            arrow.SetValue(Path.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            int arrowHeight = 4;
            // With arrowHeight 4, ascending is the triangle (0,4),(8,4),(4,0), pointing up, and
            // descending is (0,0),(4,4),(8,0), pointing down; both are 8 wide and 4 high.
            if (direction == ListSortDirection.Ascending)
            {
                PathFigure figASC = new PathFigure();
                figASC.IsClosed = true;
                figASC.StartPoint = new Point(0, arrowHeight);
                figASC.Segments.Add(new LineSegment(new Point(arrowHeight*2,arrowHeight),false));
                figASC.Segments.Add(new LineSegment(new Point(arrowHeight,0), false));
                PathGeometry geomASC = new PathGeometry();
                geomASC.Figures.Add(figASC);
                arrow.SetValue(Path.DataProperty, geomASC);
            }
            else
            {
                PathFigure figDESC = new PathFigure();
                figDESC.IsClosed = true;
                figDESC.StartPoint = new Point(0, 0);
                figDESC.Segments.Add(new LineSegment(new Point(arrowHeight,arrowHeight), false));
                figDESC.Segments.Add(new LineSegment(new Point(arrowHeight*2, 0), false));
                PathGeometry geomDESC = new PathGeometry();
                geomDESC.Figures.Add(figDESC);
                arrow.SetValue(Path.DataProperty, geomDESC);
            }

            FrameworkElementFactory textBlock = new FrameworkElementFactory(typeof(TextBlock));
            textBlock.SetValue(Path.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            // A Binding with no path binds to the template's data context, which is the header
            // content, so the original header text shows under the arrow.
            textBlock.SetValue(TextBlock.TextProperty, new System.Windows.Data.Binding());

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
            panel.AppendChild(arrow);
            panel.AppendChild(textBlock);

            // Replacing the header template each time rebuilds the whole header, so the glyph
            // always matches the latest sort.
            DataTemplate myHeaderTemplate = new DataTemplate(typeof(GridViewColumn));
            myHeaderTemplate.VisualTree = panel;
            gvc.HeaderTemplate = myHeaderTemplate;
        }

        public static bool GetEnableGridViewSort(ListView lv)
        {
            return (bool)lv.GetValue(EnableGridViewSortProperty);
        }
        public static void SetEnableGridViewSort(ListView lv,bool value)
        {
            lv.SetValue(EnableGridViewSortProperty, value);
        }

        public static void EnableGridViewSortChanged(object sender,DependencyPropertyChangedEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv == null) return;
            if (!(e.NewValue is bool)) return;
            if ((bool)e.NewValue)
            {
                // GridViewColumnHeader clicks bubble up as Button.ClickEvent, so one handler on
                // the list serves every header.
                lv.AddHandler(Button.ClickEvent,new RoutedEventHandler(EnableGridViewSortGVHClicked));
                //we have to loaded time,otherwise lv.View is null
                if (lv.View==null)
                {
                    lv.Loaded += new RoutedEventHandler(EnableGridViewSortLVLoaded);
                }
                else
                {
                    EnableGridViewSortLVInitialize(lv);
                }
            }
            else
            {
                //remove the event handler.maybe has side-effect,but we will assume no 
                lv.RemoveHandler(Button.ClickEvent, new RoutedEventHandler(EnableGridViewSortGVHClicked));
            }
        }

        public static void EnableGridViewSortLVLoaded(object sender,RoutedEventArgs e)
        {
            // Runs only once: the handler removes itself after the first Loaded, when View has
            // been set.
            ListView lv = e.Source as ListView;
            EnableGridViewSortLVInitialize(lv);
            lv.Loaded -= new RoutedEventHandler(EnableGridViewSortLVLoaded);
        }

        public static void EnableGridViewSortLVInitialize(ListView lv)
        {
            //initialize,default sorting
            GridView gv = lv.View as GridView;
            if (gv == null)
            {
                return;
            }
            // The column whose header text is exactly "Name" gets sorted at once, ascending if the
            // list has no sort on that property yet; every other column gets the invisible
            // placeholder glyph.
            foreach (GridViewColumn gvc in gv.Columns)
            {
                //set the default sorted column.
                if (gvc.Header != null && gvc.Header.ToString()=="Name")
                {
                    EnableGridViewSortApplySort(lv, gv, gvc);
                }
                else
                {
                    CurrentSortColumnSetGlyph(gvc,null);
                }
            }
        }

        public static void EnableGridViewSortGVHClicked(object sender,RoutedEventArgs e)
        {
            // Clicks from buttons inside cells also reach here, so only a header that belongs to a
            // column goes on.
            GridViewColumnHeader gvh = e.OriginalSource as GridViewColumnHeader;
            if (gvh == null)
            {
                return;
            }
            GridViewColumn gvc = gvh.Column;
            if (gvc == null)
            {
                return;
            }
            // The header lives in the list's visual tree, so the owning list is found by walking
            // up from it.
            ListView lv = VisualUpwardSearch<ListView>(gvh);
            if (lv == null)
            {
                return;
            }
            GridView gv = lv.View as GridView;
            if (gv == null)
            {
                return;
            }

            EnableGridViewSortApplySort(lv, gv, gvc);
        }

        public static void EnableGridViewSortApplySort(ListView lv,GridView gv,GridViewColumn gvc)
        {
            // Checked again here because the default sort at initialization also goes through this
            // method.
            if (!GetEnableGridViewSort(lv)) return;

            string property = GetGridViewSortPropertyName(gvc);
            if (string.IsNullOrEmpty(property))
            {
                Binding b = gvc.DisplayMemberBinding as Binding;
                if (b != null)
                {
                    if (b.Path!=null)
                    {
                        property = b.Path.Path;
                    }
                }
                if (string.IsNullOrEmpty(property))
                {
                    return;
                }
            }
            //now start the sorting process.
            ApplySort(lv.Items, property);

            SetCurrentSortColumn(gv, gvc);
            //update the ui of sort header;
            CurrentSortColumnSetGlyph(gvc, lv);
        }

        /// <summary>
        /// Only the first sort description is read, and the view always ends with just one. With
        /// [Name Ascending], sorting by Name gives [Name Descending] and a second time [Name
        /// Ascending]; sorting by Size instead gives [Size Ascending].
        /// </summary>
        public static void ApplySort(ICollectionView view, string propertyName)
        {
            // An empty name leaves the existing sort untouched.
            if (string.IsNullOrEmpty(propertyName)) return;

            //defautl ListSortDirection is ascending.but if previous sorting column is current,reverse the direction.
            ListSortDirection direction = ListSortDirection.Ascending;
            if (view.SortDescriptions.Count > 0)
            {
                SortDescription sd = view.SortDescriptions[0];
                if (sd.PropertyName.Equals(propertyName))
                {
                    if (sd.Direction == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }
                //clear previous sorting column.
                view.SortDescriptions.Clear();
            }

            //apply new sorting column.
            view.SortDescriptions.Add(new SortDescription(propertyName, direction));
        }

        /// <summary>
        /// Marks a ListView whose rows are AppObjects or tree nodes that carry one; setting it true
        /// wires the copy, selection, double-click, drag and delete handlers.
        /// </summary>
        public static DependencyProperty IsAppObjectListProperty=DependencyProperty.RegisterAttached(
            "IsAppObjectList",
            typeof(bool),
            typeof(ListViewBehaviour),
            new UIPropertyMetadata(false,IsAppObjectListChanged));

        public static bool GetIsAppObjectList(ListView lv)
        {
            return (bool)lv.GetValue(IsAppObjectListProperty);
        }
        public static void SetIsAppObjectList(ListView lv, bool value)
        {
            lv.SetValue(IsAppObjectListProperty, value);
        }
        public static void IsAppObjectListChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ListView LV = sender as ListView;
            if (LV == null) return;
            // Handlers are added with no check for earlier ones, so setting true twice without a
            // false between adds each one twice.
            if ((bool)e.NewValue)
            {
                //在这里handler copy事件,这样以来,还可以实现复制对象.
                LV.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnExecutedCopyEx, OnCanExecuteCopyEx));
                LV.SelectionChanged += new SelectionChangedEventHandler(lv_SelectionChanged);
                LV.MouseDoubleClick += new MouseButtonEventHandler(lv_MouseDoubleClick);
                LV.PreviewMouseDown += new MouseButtonEventHandler(lv_PreviewMouseDown);
                LV.MouseMove += new MouseEventHandler(lv_MouseMove);
                LV.KeyDown += new KeyEventHandler(lv_KeyDown);
                //手动更新tool的选项
                var v = GetSelectedAppObjects(LV);
                if (LV.DataContext is ToolViewModel)
                {
                    ((ToolViewModel)LV.DataContext).ToolSelection = v;
                }
            }
            else
            {
                // Clear removes every command binding on the list, not only the Copy one added
                // above.
                LV.CommandBindings.Clear();
                LV.SelectionChanged -= new SelectionChangedEventHandler(lv_SelectionChanged);
                LV.MouseDoubleClick -= new MouseButtonEventHandler(lv_MouseDoubleClick);
                LV.PreviewMouseDown -= new MouseButtonEventHandler(lv_PreviewMouseDown);
                LV.MouseMove -= new MouseEventHandler(lv_MouseMove);
                LV.KeyDown -= new KeyEventHandler(lv_KeyDown);
            }
        }

        static void lv_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key==Key.Delete)
            {
                // Deletion is left to AppObject.DeleteAppObjects on the whole selected set.
                AppObject.DeleteAppObjects(GetSelectedAppObjects((ListView)sender));
            }
        }

        static void lv_MouseMove(object sender, MouseEventArgs e)
        {
            ListView lv = (ListView)sender;
            // Releasing the left button cancels a pending drag, so a move with the button up never
            // starts one.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragStartPoint = null;
            }

            if (dragStartPoint != null)
            {
                // Get the current mouse position
                Point mousePos = e.GetPosition(lv);
                // A drag starts only after the pointer moves at least the system minimum drag
                // distance on either axis from the press point, so small jitters during a click
                // don't start one.
                if ((
                        SystemParameters.MinimumHorizontalDragDistance <= Math.Abs(mousePos.X - dragStartPoint.Value.X)) ||
                        (SystemParameters.MinimumVerticalDragDistance <= Math.Abs(mousePos.Y - dragStartPoint.Value.Y)))
                {
                    // Initialize the drag & drop operation
                    var v = GetSelectedAppObjects(lv);
                    // The data carries the selected objects as an array under the
                    // "ArrayOfAppObjects" format name, which drop targets must ask for.
                    DataObject dragData = new DataObject("ArrayOfAppObjects",v.ToArray());
                    // DoDragDrop does not return until the drop ends or is cancelled.
                    DragDrop.DoDragDrop(lv, dragData, DragDropEffects.Copy);
                }
                // The move is marked handled whenever a press point is stored, even if the
                // distance is still too short.
                e.Handled = true;
            }
            
        }

        static bool HitTestScrollBar(object sender, MouseButtonEventArgs e)
        {
            //HitTestScrollBar是为解决一bug添加的,当列表可见时,单击滚动条可以将一个元素drag到整个区域.
            //这是很不好的行为,所以加了这个处理.
            try
            {
                Point pt = e.GetPosition((IInputElement)sender);
                HitTestResult result = VisualTreeHelper.HitTest((Visual)sender, pt);
                // True when the point under the mouse lies inside a ScrollBar; any exception on
                // the way counts as no scroll bar.
                return VisualTreeExtensions.GetVisualAncestor<ScrollBar>(result.VisualHit) != null;
            }
            catch
            {
                return false;
            }
        }

        static void lv_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on the list's scroll bar stores no start point, so dragging the thumb can't
            // start a drag of the selected rows.
            if (HitTestScrollBar(sender, e))
            {
                dragStartPoint = null;
                return;
            }

            // Store the mouse position
            ListView lv = (ListView)sender;
            dragStartPoint = e.GetPosition(lv);
        }

        static void OnCanExecuteCopyEx(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is always enabled, even with nothing selected; the clipboard then gets an empty
            // string.
            e.CanExecute = true;
        }

        static void OnExecutedCopyEx(object sender, ExecutedRoutedEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv == null) return;
            
            // The splitter goes before every name but the first, so selected A and B copy as
            // "A\r\nB" with no trailing line break.
            bool needSplitter = false;
            StringBuilder sb = new StringBuilder();
            foreach (AppObject ao in GetSelectedAppObjects(lv))
            {
                //只将显示的文字复制到剪贴板中
                if (needSplitter)
                {
                    sb.Append("\r\n");
                }
                sb.Append(ao.DisplayName);
                needSplitter = true;
            }
            GuiTool.CopyToClipboard(sb.ToString());
        }

        static List<AppObject> GetSelectedAppObjects(ListView lv)
        {
            // A selected item that is an AppObject is added as itself, a TreeNodeBase adds its
            // AppObject when it has one, and other items are skipped.
            List<AppObject> sl = new List<AppObject>();
            foreach (object x in lv.SelectedItems)
            {
                AppObject o = x as AppObject;
                if (o!=null)
                {
                    sl.Add(o);
                }

                TreeNodeBase tnb = x as TreeNodeBase;
                if (tnb!=null&&tnb.AppObject!=null)
                {
                    sl.Add(tnb.AppObject);
                }
            }
            return sl;
        }

        /// <summary>
        /// Each selection change sends the same list both to a ToolViewModel data context, if there
        /// is one, and to the global selection.
        /// </summary>
        static void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView lv = (ListView)sender;
            var v = GetSelectedAppObjects(lv);
            if (lv.DataContext is ToolViewModel)
            {
                //将tool的选择对象同步为当前选择的AppObject
                ((ToolViewModel)lv.DataContext).ToolSelection = v;
            }

            //将选中对象同步到全局对象中
            GlobalAppObjectSelection.SetItems(v);
        }

        static void lv_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SelectedValue is the selected item unless a SelectedValuePath is set; if it is not
            // an AppObject, nothing runs.
            AppObject ao = ((ListView)sender).SelectedValue as AppObject;
            if (ao == null)
            {
                return;
            }
            ao.DefaultAction();
        }

		/// <summary>
		/// Links a control to a SearchControl; typed text on the control is sent to the search box.
		/// </summary>
		public static DependencyProperty SearchControlProperty=DependencyProperty.RegisterAttached(
			"SearchControl",
			typeof(SearchControl),
			typeof(ListViewBehaviour),
			new UIPropertyMetadata(null,SearchControlChanged));

        public static SearchControl GetSearchControl(Control lv)
		{
			return (SearchControl)lv.GetValue(SearchControlProperty);
		}

        public static void SetSearchControl(Control lv, SearchControl value)
		{
			lv.SetValue(SearchControlProperty, value);
		}

		public static void SearchControlChanged(object sender,DependencyPropertyChangedEventArgs e)
		{
			Control LV=sender as Control;
			if (LV==null) return;
			SearchControl SC=e.NewValue as SearchControl;
			if (SC!=null)
			{
				LV.PreviewTextInput+=new TextCompositionEventHandler(lv_TextInput);
				// The search control is told which control owns it; clearing the property only
				// removes the text handler and leaves OwnerControl as it was.
				SC.OwnerControl=LV;
			}
			else
			{
				LV.PreviewTextInput-=new TextCompositionEventHandler(lv_TextInput);
			}
		}

		static void lv_TextInput(object sender, TextCompositionEventArgs e)
		{
			SearchControl SC=GetSearchControl((Control)sender);
			if (SC==null) return;
			// Whitespace-only input, such as a space or tab, stays with the list and starts no
			// search.
			if (string.IsNullOrWhiteSpace(e.Text)) return;//like space,tab...
			if (e.Text.Length==1&&e.Text[0]==(char)27)//ESC，取消搜索.
			{
				SC.SearchText="";//It's necessary,because TextBox.Text may not set according to SearchText.
				SC.TextBox.Text="";
				e.Handled=true;
				SC.DispatchSearch();
				return;
			}

			// The first typed character replaces any old search text and the caret goes after it,
			// so further typing goes into the search box, which now has focus.
			SC.TextBox.Focus();
			SC.TextBox.Text=e.Text;
			SC.TextBox.SelectionStart=e.Text.Length;
			e.Handled=true;
		}

		/// <summary>
		/// The tree list's rebuild sends the same message before and after: the first time the list stops
		/// passing its selection on and remembers it, the second time the selection is restored.
		/// </summary>
		public static void HandleAttachOrDetachListView<T>(ListView lv, Core.Messages.DetachOrAttachListView msg) where T : AppObject
		{
			// Flipping the flag on the message itself lets the same message object tell the first
			// call from the second.
			msg.IsDetached = !msg.IsDetached;
			// Unhooked on both calls, so saving or restoring the selection is not passed on to the
			// tool view model or the global selection.
			lv.SelectionChanged -= lv_SelectionChanged;
			if (msg.IsDetached)
			{
				// Only selected objects of type T are saved for the restore.
				msg.Selected = GetSelectedAppObjects(lv).OfType<T>().Cast<AppObject>().ToList();
				return;
			}
			// Rows are matched by their AppObject, since the rebuilt list holds new tree node
			// objects.
			var items = lv.Items.OfType<TreeNodeBase>().Where(x => msg.Selected.Contains(x.AppObject)).ToList();
			if (lv.SelectionMode == SelectionMode.Single) lv.SelectedItem = items.FirstOrDefault(); else items.ForEach(x => lv.SelectedItems.Add(x));
			// The handler comes back only for lists marked IsAppObjectList, the only lists it is
			// wired to.
			if (GetIsAppObjectList(lv)) lv.SelectionChanged += lv_SelectionChanged;
		}

		//向上查找容器,//can't find a common base for Visual and Visual3D
		public static T VisualUpwardSearch<T>(DependencyObject source) where T : DependencyObject
		{
			// Matches any type, including the start object itself, and yields null when nothing on
			// the way up is a T.
			return VisualUpwardSearch(source,x=>x is T) as T;
		}

		public static DependencyObject VisualUpwardSearch(DependencyObject source,Predicate<DependencyObject> match)
		{
			//go up the visual tree
			while (source!=null && !match(source))
			{
				DependencyObject next=null;
				// Visual and 3D parents come from the visual tree; content elements, which have
				// none there, fall back to their logical parent.
				if (source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D)
					next=VisualTreeHelper.GetParent(source);

				//no parent found,may be content element
				source=next ?? System.Windows.LogicalTreeHelper.GetParent(source);
			}

			// Null here means the top of the tree was reached with no match.
			return source;
		}
    }
}
