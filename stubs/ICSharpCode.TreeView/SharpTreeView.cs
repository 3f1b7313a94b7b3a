// Stand-in for ICSharpCode.TreeView's SharpTreeView: a ListView that shows the expanded nodes under Root as indented rows.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ICSharpCode.TreeView
{
	/// <summary>
	/// The library's SharpTreeView also draws tree lines, supports drag and drop and uses its own
	/// item containers, while this one only indents plain ListViewItem rows by 16 pixels per level.
	/// </summary>
	public class SharpTreeView : ListView
	{
		public static readonly DependencyProperty RootProperty = DependencyProperty.Register("Root", typeof(SharpTreeNode), typeof(SharpTreeView),
			new FrameworkPropertyMetadata(null, (d, e) => ((SharpTreeView)d).OnRootChanged((SharpTreeNode)e.OldValue, (SharpTreeNode)e.NewValue)));

		public static readonly DependencyProperty ShowRootProperty = DependencyProperty.Register("ShowRoot", typeof(bool), typeof(SharpTreeView),
			new FrameworkPropertyMetadata(true, (d, e) => ((SharpTreeView)d).Flatten()));

		readonly ObservableCollection<SharpTreeNode> _rows = new ObservableCollection<SharpTreeNode>();

		public SharpTreeView()
		{
			SelectionMode = SelectionMode.Extended;
			ItemsSource = _rows;
			ItemTemplate = CreateRowTemplate();
		}

		public SharpTreeNode Root
		{
			get { return (SharpTreeNode)GetValue(RootProperty); }
			set { SetValue(RootProperty, value); }
		}

		public bool ShowRoot
		{
			get { return (bool)GetValue(ShowRootProperty); }
			set { SetValue(ShowRootProperty, value); }
		}

		/// <summary>
		/// Expands the node's ancestors, scrolls it into view and gives its row the keyboard focus.
		/// </summary>
		public void FocusNode(SharpTreeNode node)
		{
			// When the row has no container yet, nothing gets focus here, while the library's
			// FocusNode waits until the containers are generated and then focuses the row.
			for (SharpTreeNode p = node.Parent; p != null; p = p.Parent)
				p.IsExpanded = true;
			ScrollIntoView(node);
			UIElement row = ItemContainerGenerator.ContainerFromItem(node) as UIElement;
			if (row != null)
				row.Focus();
		}

		void OnRootChanged(SharpTreeNode oldRoot, SharpTreeNode newRoot)
		{
			if (oldRoot != null)
				oldRoot.TreeChanged -= Flatten;
			if (newRoot != null)
				newRoot.TreeChanged += Flatten;
			Flatten();
		}

		/// <summary>
		/// Brings the row list in line with the tree, moving rows rather than resetting the list
		/// so that rows which stay keep their selection.
		/// </summary>
		void Flatten()
		{
			List<SharpTreeNode> rows = new List<SharpTreeNode>();
			if (Root != null)
				AddRows(Root, rows, ShowRoot);
			HashSet<SharpTreeNode> keep = new HashSet<SharpTreeNode>(rows);
			for (int i = _rows.Count - 1; i >= 0; i--)
			{
				if (!keep.Contains(_rows[i]))
					_rows.RemoveAt(i);
			}
			for (int i = 0; i < rows.Count; i++)
			{
				if (i < _rows.Count && _rows[i] == rows[i])
					continue;
				int old = _rows.IndexOf(rows[i]);
				if (old >= 0)
					_rows.Move(old, i);
				else
					_rows.Insert(i, rows[i]);
			}
		}

		static void AddRows(SharpTreeNode node, List<SharpTreeNode> rows, bool include)
		{
			if (node.IsHidden)
				return;
			if (include)
				rows.Add(node);
			if (node.IsExpanded || !include)
			{
				foreach (SharpTreeNode child in node.Children)
					AddRows(child, rows, true);
			}
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			ListViewItem row = new ListViewItem();
			row.MouseDoubleClick += RowDoubleClick;
			return row;
		}

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			int level = ((SharpTreeNode)item).Level - (ShowRoot ? 0 : 1);
			((ListViewItem)element).Padding = new Thickness(level * 16, 0, 0, 0);
		}

		void RowDoubleClick(object sender, MouseButtonEventArgs e)
		{
			for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != sender; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
			{
				if (d is ToggleButton)
					return;
			}
			SharpTreeNode node = ((ListViewItem)sender).Content as SharpTreeNode;
			if (node != null)
				node.ActivateItem(e);
		}

		/// <summary>
		/// Right only expands and Left only collapses here. The library goes further: when the node
		/// is already expanded, Right moves focus to its first child, and when it is already
		/// collapsed, Left moves focus to its parent.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			SharpTreeNode node = SelectedItem as SharpTreeNode;
			if (node != null && e.Key == Key.Right && node.ShowExpander)
			{
				node.IsExpanded = true;
				e.Handled = true;
			}
			else if (node != null && e.Key == Key.Left && node.IsExpanded)
			{
				node.IsExpanded = false;
				e.Handled = true;
			}
			else if (node != null && e.Key == Key.Enter)
			{
				node.ActivateItem(e);
			}
			if (!e.Handled)
				base.OnKeyDown(e);
		}

		/// <summary>
		/// One row: expander, icon and text.
		/// </summary>
		static DataTemplate CreateRowTemplate()
		{
			FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

			FrameworkElementFactory expander = new FrameworkElementFactory(typeof(ToggleButton));
			expander.SetValue(FrameworkElement.WidthProperty, 16.0);
			expander.SetValue(FrameworkElement.HeightProperty, 16.0);
			expander.SetValue(Control.PaddingProperty, new Thickness(0));
			expander.SetValue(Control.BackgroundProperty, Brushes.Transparent);
			expander.SetValue(Control.BorderThicknessProperty, new Thickness(0));
			expander.SetValue(UIElement.FocusableProperty, false);
			expander.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
			expander.SetBinding(UIElement.VisibilityProperty, new Binding("ShowExpander") { Converter = new BooleanToVisibilityConverter() });
			FrameworkElementFactory glyph = new FrameworkElementFactory(typeof(TextBlock));
			glyph.SetBinding(TextBlock.TextProperty, new Binding("IsExpanded") { Converter = new ExpanderGlyphConverter() });
			expander.AppendChild(glyph);

			FrameworkElementFactory holder = new FrameworkElementFactory(typeof(Grid));
			holder.SetValue(FrameworkElement.WidthProperty, 16.0);
			holder.AppendChild(expander);
			panel.AppendChild(holder);

			FrameworkElementFactory icon = new FrameworkElementFactory(typeof(Image));
			icon.SetValue(FrameworkElement.WidthProperty, 16.0);
			icon.SetValue(FrameworkElement.HeightProperty, 16.0);
			icon.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 4, 0));
			icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
			panel.AppendChild(icon);

			FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			text.SetBinding(TextBlock.TextProperty, new Binding("Text"));
			panel.AppendChild(text);

			return new DataTemplate { VisualTree = panel };
		}

		sealed class ExpanderGlyphConverter : IValueConverter
		{
			public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				return true.Equals(value) ? "\u25E2" : "\u25B7";
			}

			public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				return DependencyProperty.UnsetValue;
			}
		}
	}
}
