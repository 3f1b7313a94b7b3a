// Stand-in for FastWpfGrid's FastGridControl: a WPF control that draws the model's header and cells, scrolls, selects, sizes columns,
// edits cells in place and hands the Delete and Insert keys to the model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FastWpfGrid
{
	public class FastGridControl : Control, IFastGridView
	{
		/// <summary>
		/// Passed to HandleCommand to fit every column's width to its header and the rows in view.
		/// </summary>
		public static readonly object AdjustColumnSizesCommand = new object();

		/// <summary>
		/// Handed to the model's HandleCommand by the Delete key, to delete the rows of the selected cells.
		/// </summary>
		public static readonly object DeleteRowsCommand = new object();

		/// <summary>
		/// Handed to the model's HandleCommand by the Insert key, to add a row.
		/// </summary>
		public static readonly object InsertRowCommand = new object();

		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(IFastGridModel), typeof(FastGridControl), new PropertyMetadata(null, OnModelChanged));

		const double DefaultColumnWidth = 100;
		const double MinColumnWidth = 20;
		const double CellPadding = 3;
		static readonly Dictionary<string, ImageSource> _images = new Dictionary<string, ImageSource>();
		static readonly Brush HeaderBrush = Freeze(new SolidColorBrush(Color.FromRgb(240, 240, 240)));
		static readonly Brush SelectionBrush = Freeze(new SolidColorBrush(Color.FromRgb(204, 232, 255)));
		static readonly Pen GridPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(208, 208, 208)), 1));
		static readonly Pen CurrentPen = Freeze(new Pen(Brushes.Black, 1.5));

		readonly ScrollBar _vscroll = new ScrollBar { Orientation = Orientation.Vertical, Minimum = 0, SmallChange = 1 };
		readonly ScrollBar _hscroll = new ScrollBar { Orientation = Orientation.Horizontal, Minimum = 0, SmallChange = 1 };
		readonly TextBox _editor = new TextBox { Visibility = Visibility.Collapsed };
		readonly Dictionary<int, double> _columnWidths = new Dictionary<int, double>();
		HashSet<FastGridCellAddress> _selected = new HashSet<FastGridCellAddress>();
		HashSet<FastGridCellAddress> _trimmed = new HashSet<FastGridCellAddress>();
		List<Tuple<int, double, double>> _rowLayout = new List<Tuple<int, double, double>>();
		List<Tuple<int, double, double>> _columnLayout = new List<Tuple<int, double, double>>();
		List<Tuple<Rect, FastGridCellAddress, object>> _commandAreas = new List<Tuple<Rect, FastGridCellAddress, object>>();
		FastGridCellAddress _current;
		FastGridCellAddress _anchor;
		FastGridCellAddress? _hover;
		int _firstRow, _firstColumn;
		double _rowHeaderWidth, _headerHeight;
		int? _resizeColumn;
		double _resizeStartX, _resizeStartWidth;
		bool _selecting;
		IFastGridEditableCell _editCell;
		string _editText;
		Rect _editorRect;

		public FastGridControl()
		{
			Focusable = true;
			FocusVisualStyle = null;
			Background = Brushes.White;
			Foreground = Brushes.Black;
			AddVisualChild(_vscroll);
			AddVisualChild(_hscroll);
			AddVisualChild(_editor);
			_editor.LostKeyboardFocus += (s, e) => CommitEdit();
			_vscroll.ValueChanged += (s, e) => ScrollTo((int)Math.Round(_vscroll.Value), _firstColumn);
			_hscroll.ValueChanged += (s, e) => ScrollTo(_firstRow, (int)Math.Round(_hscroll.Value));
		}

		public event EventHandler<ColumnClickEventArgs> ColumnHeaderClick;

		public event EventHandler<SelectionChangedEventArgs> SelectedCellsChanged;

		/// <summary>
		/// The first row in view changed.
		/// </summary>
		public event EventHandler ScrolledModelRows;

		public IFastGridModel Model
		{
			get { return (IFastGridModel)GetValue(ModelProperty); }
			set { SetValue(ModelProperty, value); }
		}

		public bool FlexibleRows { get; set; }

		public FastGridCellAddress CurrentModelCell
		{
			get { return _current; }
		}

		/// <summary>
		/// Setting it makes that row's cell in the current column the current and only selected cell.
		/// </summary>
		public int? CurrentRow
		{
			get { return _current.Row; }
			set
			{
				_current = new FastGridCellAddress(value, _current.Column ?? (ColumnCount > 0 ? (int?)0 : null));
				_anchor = _current;
				_selected = new HashSet<FastGridCellAddress>();
				if (_current.IsCell)
					_selected.Add(_current);
				InvalidateVisual();
				OnSelectionChanged(false);
			}
		}

		int RowCount
		{
			get { return Model == null ? 0 : Model.RowCount; }
		}

		int ColumnCount
		{
			get { return Model == null ? 0 : Model.ColumnCount; }
		}

		double RowHeight
		{
			get { return Math.Ceiling(FontSize * FontFamily.LineSpacing) + 2 * CellPadding; }
		}

		static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var grid = (FastGridControl)d;
			var old = e.OldValue as IFastGridModel;
			if (old != null)
				old.DetachView(grid);
			var model = e.NewValue as IFastGridModel;
			if (model != null)
				model.AttachView(grid);
			grid._firstRow = 0;
			grid._firstColumn = 0;
			grid._columnWidths.Clear();
			grid._selected = new HashSet<FastGridCellAddress>();
			grid._current = FastGridCellAddress.Empty;
			grid.InvalidateVisual();
		}

		public void HandleCommand(FastGridCellAddress address, object command)
		{
			if (command == AdjustColumnSizesCommand)
			{
				AdjustColumnSizes();
				return;
			}
			bool handled = false;
			if (Model != null)
				Model.HandleCommand(this, address, command, ref handled);
		}

		public void NotifyRefresh()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(NotifyRefresh));
				return;
			}
			int rows = RowCount, cols = ColumnCount;
			_selected.RemoveWhere(a => a.Row >= rows || a.Column >= cols);
			ScrollTo(Math.Min(_firstRow, Math.Max(0, rows - 1)), Math.Min(_firstColumn, Math.Max(0, cols - 1)));
			InvalidateVisual();
		}

		public void NotifyAddedRows()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(NotifyAddedRows));
				return;
			}
			InvalidateVisual();
		}

		public void NotifyColumnArrangeChanged()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(NotifyColumnArrangeChanged));
				return;
			}
			_columnWidths.Clear();
			NotifyRefresh();
		}

		public void InvalidateModelRow(int row)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => InvalidateModelRow(row)));
				return;
			}
			if (_rowLayout.Any(r => r.Item1 == row))
				InvalidateVisual();
		}

		public void InvalidateColumnHeader(int column)
		{
			InvalidateVisual();
		}

		public HashSet<FastGridCellAddress> GetSelectedModelCells()
		{
			return new HashSet<FastGridCellAddress>(_selected);
		}

		public ActiveRowsInfo GetActiveRows()
		{
			var res = new ActiveRowsInfo();
			foreach (var row in _rowLayout)
				res.ScrollVisible.Add(row.Item1);
			foreach (var cell in _selected)
				if (cell.Row.HasValue)
					res.Selected.Add(cell.Row.Value);
			if (_current.Row.HasValue)
				res.Selected.Add(_current.Row.Value);
			return res;
		}

		/// <summary>
		/// The header of a column in view, in this control's coordinates; an empty-width rectangle at the
		/// left edge for a column out of view.
		/// </summary>
		public Rect GetColumnHeaderRectangle(int column)
		{
			var col = _columnLayout.FirstOrDefault(c => c.Item1 == column);
			if (col == null)
				return new Rect(0, 0, 0, _headerHeight);
			return new Rect(col.Item2, 0, col.Item3, _headerHeight);
		}

		public void ScrollCurrentCellIntoView()
		{
			ScrollModelIntoView(_current);
		}

		public void ScrollModelIntoView(FastGridCellAddress address)
		{
			int row = _firstRow, column = _firstColumn;
			int fullRows = Math.Max(1, FullyVisibleRows());
			if (address.Row.HasValue)
			{
				if (address.Row.Value < row)
					row = address.Row.Value;
				else if (address.Row.Value >= row + fullRows)
					row = address.Row.Value - fullRows + 1;
			}
			if (address.Column.HasValue)
			{
				if (address.Column.Value < column)
					column = address.Column.Value;
				else if (!_columnLayout.Any(c => c.Item1 == address.Column.Value && c.Item2 + c.Item3 <= CellAreaWidth))
					column = FirstColumnShowing(address.Column.Value);
			}
			ScrollTo(row, column);
		}

		/// <summary>
		/// The first column that lets the given column end inside the view.
		/// </summary>
		int FirstColumnShowing(int column)
		{
			double width = CellAreaWidth - _rowHeaderWidth - GetColumnWidth(column);
			int first = column;
			while (first > 0 && width - GetColumnWidth(first - 1) >= 0)
			{
				first--;
				width -= GetColumnWidth(first);
			}
			return first;
		}

		int FullyVisibleRows()
		{
			if (_rowLayout.Count == 0)
				return (int)((CellAreaHeight - RowHeight) / RowHeight);
			return _rowLayout.Count(r => r.Item2 + r.Item3 <= CellAreaHeight);
		}

		void ScrollTo(int row, int column)
		{
			row = Math.Max(0, Math.Min(row, RowCount - 1));
			column = Math.Max(0, Math.Min(column, ColumnCount - 1));
			bool rowChanged = row != _firstRow;
			if (!rowChanged && column == _firstColumn)
				return;
			CommitEdit();
			_firstRow = row;
			_firstColumn = column;
			_vscroll.Value = row;
			_hscroll.Value = column;
			InvalidateVisual();
			if (rowChanged && ScrolledModelRows != null)
				ScrolledModelRows(this, EventArgs.Empty);
		}

		double GetColumnWidth(int column)
		{
			double width;
			return _columnWidths.TryGetValue(column, out width) ? width : DefaultColumnWidth;
		}

		/// <summary>
		/// Fits every column to the widest of its header and the rows in view (at most 400 pixels).
		/// </summary>
		public void AdjustColumnSizes()
		{
			var model = Model;
			if (model == null)
				return;
			int lastRow = Math.Min(RowCount, _firstRow + Math.Max(FullyVisibleRows(), 1) + 1);
			for (int col = 0; col < model.ColumnCount; col++)
			{
				double width = MeasureCell(model.GetColumnHeader(this, col));
				for (int row = _firstRow; row < lastRow; row++)
					width = Math.Max(width, MeasureCell(model.GetCell(this, row, col)));
				_columnWidths[col] = Math.Max(MinColumnWidth, Math.Min(400, width + 2 * CellPadding + 2));
			}
			InvalidateVisual();
		}

		double MeasureCell(IFastGridCell cell)
		{
			if (cell == null)
				return 0;
			double width = 0;
			for (int i = 0; i < cell.BlockCount; i++)
			{
				var block = cell.GetBlock(i);
				if (block == null)
					continue;
				if (i > 0)
					width += CellPadding;
				if (block.BlockType == FastGridBlockType.Image)
					width += block.ImageWidth;
				else
					width += Text(block.TextData, block.IsItalic, null).WidthIncludingTrailingWhitespace;
			}
			return width;
		}

		FormattedText Text(string text, bool italic, Color? color)
		{
			var face = new Typeface(FontFamily, italic ? FontStyles.Italic : FontStyle, FontWeight, FontStretch);
			var brush = color.HasValue ? new SolidColorBrush(color.Value) : Foreground;
			return new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		}

		double CellAreaWidth
		{
			get { return Math.Max(0, ActualWidth - _vscroll.Width); }
		}

		double CellAreaHeight
		{
			get { return Math.Max(0, ActualHeight - _hscroll.Height); }
		}

		protected override int VisualChildrenCount
		{
			get { return 3; }
		}

		protected override Visual GetVisualChild(int index)
		{
			return index == 0 ? (Visual)_vscroll : index == 1 ? (Visual)_hscroll : _editor;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			_vscroll.Width = SystemParameters.VerticalScrollBarWidth;
			_hscroll.Height = SystemParameters.HorizontalScrollBarHeight;
			_vscroll.Measure(constraint);
			_hscroll.Measure(constraint);
			_editor.Measure(constraint);
			return new Size(0, 0);
		}

		protected override Size ArrangeOverride(Size size)
		{
			double vw = _vscroll.Width, hh = _hscroll.Height;
			_vscroll.Arrange(new Rect(Math.Max(0, size.Width - vw), 0, vw, Math.Max(0, size.Height - hh)));
			_hscroll.Arrange(new Rect(0, Math.Max(0, size.Height - hh), Math.Max(0, size.Width - vw), hh));
			_editorRect = EditorRect();
			_editor.Arrange(_editorRect);
			return size;
		}

		/// <summary>
		/// Lines of the tallest text in the row, when FlexibleRows lets rows grow (at most 20 lines).
		/// </summary>
		double GetRowHeight(int row)
		{
			if (!FlexibleRows)
				return RowHeight;
			int lines = 1;
			foreach (var col in _columnLayout)
			{
				var cell = Model.GetCell(this, row, col.Item1);
				for (int i = 0; cell != null && i < cell.BlockCount; i++)
				{
					var block = cell.GetBlock(i);
					if (block != null && block.BlockType == FastGridBlockType.Text && block.TextData != null)
						lines = Math.Max(lines, Math.Min(20, block.TextData.Count(c => c == '\n') + 1));
				}
			}
			return RowHeight + (lines - 1) * Math.Ceiling(FontSize * FontFamily.LineSpacing);
		}

		/// <summary>
		/// Redraws every visible header and cell with WPF's DrawingContext on each render pass,
		/// whereas the library's control paints its cells into a WriteableBitmap shown through an
		/// image element.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			double width = CellAreaWidth, height = CellAreaHeight;
			var rowLayout = new List<Tuple<int, double, double>>();
			var columnLayout = new List<Tuple<int, double, double>>();
			_trimmed = new HashSet<FastGridCellAddress>();
			_commandAreas = new List<Tuple<Rect, FastGridCellAddress, object>>();
			dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
			dc.DrawRectangle(Background, null, new Rect(0, 0, width, height));
			var model = Model;
			_headerHeight = RowHeight;
			_rowHeaderWidth = Text(RowCount.ToString(), false, null).Width + 4 * CellPadding;
			if (model != null)
			{
				for (double left = _rowHeaderWidth, col = _firstColumn; col < model.ColumnCount && left < width; col++)
				{
					var w = GetColumnWidth((int)col);
					columnLayout.Add(Tuple.Create((int)col, left, w));
					left += w;
				}
				_columnLayout = columnLayout;
				for (double top = _headerHeight, row = _firstRow; row < model.RowCount && top < height; row++)
				{
					var h = GetRowHeight((int)row);
					rowLayout.Add(Tuple.Create((int)row, top, h));
					top += h;
				}
				DrawCell(dc, null, new Rect(0, 0, _rowHeaderWidth, _headerHeight), FastGridCellAddress.Empty, true);
				foreach (var col in columnLayout)
					DrawCell(dc, model.GetColumnHeader(this, col.Item1), new Rect(col.Item2, 0, col.Item3, _headerHeight), new FastGridCellAddress(null, col.Item1), true);
				foreach (var row in rowLayout)
				{
					DrawCell(dc, model.GetRowHeader(this, row.Item1), new Rect(0, row.Item2, _rowHeaderWidth, row.Item3), new FastGridCellAddress(row.Item1, null), true);
					foreach (var col in columnLayout)
						DrawCell(dc, model.GetCell(this, row.Item1, col.Item1), new Rect(col.Item2, row.Item2, col.Item3, row.Item3), new FastGridCellAddress(row.Item1, col.Item1), false);
				}
			}
			dc.Pop();
			_rowLayout = rowLayout;
			_columnLayout = columnLayout;
			int fullRows = Math.Max(1, FullyVisibleRows());
			_vscroll.Maximum = Math.Max(0, RowCount - fullRows);
			_vscroll.ViewportSize = fullRows;
			_vscroll.LargeChange = fullRows;
			_hscroll.Maximum = Math.Max(0, ColumnCount - 1);
			_hscroll.ViewportSize = Math.Max(1, columnLayout.Count);
			_hscroll.LargeChange = Math.Max(1, columnLayout.Count);
			if (_editCell != null && EditorRect() != _editorRect)
				InvalidateArrange();
		}

		/// <summary>
		/// Draws the background, the blocks (the last RightAlignBlockCount of them at the right edge),
		/// the decoration, the grid lines and the current-cell frame.
		/// </summary>
		void DrawCell(DrawingContext dc, IFastGridCell cell, Rect rect, FastGridCellAddress address, bool header)
		{
			Brush background = null;
			if (header)
				background = HeaderBrush;
			else if (_selected.Contains(address))
				background = SelectionBrush;
			else if (cell != null && cell.BackgroundColor.HasValue)
				background = new SolidColorBrush(cell.BackgroundColor.Value);
			if (background != null)
				dc.DrawRectangle(background, null, rect);
			dc.DrawLine(GridPen, new Point(rect.Right - 0.5, rect.Top), new Point(rect.Right - 0.5, rect.Bottom));
			dc.DrawLine(GridPen, new Point(rect.Left, rect.Bottom - 0.5), new Point(rect.Right, rect.Bottom - 0.5));
			if (cell == null)
				return;
			int count = cell.BlockCount, rightCount = Math.Min(count, cell.RightAlignBlockCount);
			double rightWidth = 0;
			for (int i = count - rightCount; i < count; i++)
				rightWidth += BlockWidth(cell.GetBlock(i)) + CellPadding;
			bool hover = _hover.HasValue && _hover.Value == address;
			double x = rect.Left + CellPadding, limit = rect.Right - CellPadding - rightWidth;
			for (int i = 0; i < count; i++)
			{
				if (i == count - rightCount)
				{
					x = limit + CellPadding;
					limit = rect.Right - CellPadding;
				}
				var block = cell.GetBlock(i);
				if (block != null)
					x += DrawBlock(dc, block, rect, x, limit, address, hover) + CellPadding;
			}
			if (cell.Decoration == CellDecoration.StrikeOutHorizontal)
			{
				var pen = new Pen(cell.DecorationColor.HasValue ? new SolidColorBrush(cell.DecorationColor.Value) : Foreground, 1);
				dc.DrawLine(pen, new Point(rect.Left, rect.Top + rect.Height / 2), new Point(rect.Right, rect.Top + rect.Height / 2));
			}
			if (!header && address == _current && IsKeyboardFocusWithin)
				dc.DrawRectangle(null, CurrentPen, new Rect(rect.Left + 1, rect.Top + 1, Math.Max(0, rect.Width - 2.5), Math.Max(0, rect.Height - 2.5)));
		}

		double BlockWidth(IFastGridCellBlock block)
		{
			if (block == null)
				return 0;
			if (block.BlockType == FastGridBlockType.Image)
				return block.ImageWidth;
			return Text(block.TextData, block.IsItalic, null).WidthIncludingTrailingWhitespace;
		}

		double DrawBlock(DrawingContext dc, IFastGridCellBlock block, Rect rect, double x, double limit, FastGridCellAddress address, bool hover)
		{
			double avail = Math.Max(0, limit - x);
			if (block.BlockType == FastGridBlockType.Image)
			{
				if (block.MouseHoverBehaviour == MouseHoverBehaviours.HideWhenMouseOut && !hover)
					return block.ImageWidth;
				var area = new Rect(x, rect.Top + (rect.Height - block.ImageHeight) / 2, block.ImageWidth, block.ImageHeight);
				var image = GetImage(block.ImageSource);
				if (image != null)
					dc.DrawImage(image, area);
				if (block.CommandParameter != null)
					_commandAreas.Add(Tuple.Create(area, address, block.CommandParameter));
				return block.ImageWidth;
			}
			var text = block.TextData ?? "";
			var ft = Text(text, block.IsItalic, block.FontColor);
			if (!FlexibleRows)
				ft.MaxLineCount = 1;
			if (ft.WidthIncludingTrailingWhitespace > avail || (!FlexibleRows && text.Contains('\n')))
			{
				_trimmed.Add(address);
				ft.MaxTextWidth = Math.Max(1, avail);
				ft.Trimming = TextTrimming.CharacterEllipsis;
			}
			if (avail > 0)
				dc.DrawText(ft, new Point(x, FlexibleRows ? rect.Top + CellPadding : rect.Top + (rect.Height - ft.Height) / 2));
			return Math.Min(ft.WidthIncludingTrailingWhitespace, avail);
		}

		/// <summary>
		/// An application resource path like "/Images/x.png"; null when it can't be loaded.
		/// </summary>
		static ImageSource GetImage(string source)
		{
			if (String.IsNullOrEmpty(source))
				return null;
			ImageSource image;
			if (_images.TryGetValue(source, out image))
				return image;
			try
			{
				var uri = source.StartsWith("/") ? new Uri("pack://application:,,," + source) : new Uri(source, UriKind.RelativeOrAbsolute);
				var bmp = new BitmapImage(uri);
				bmp.Freeze();
				image = bmp;
			}
			catch (Exception)
			{
				image = null;
			}
			_images[source] = image;
			return image;
		}

		static T Freeze<T>(T obj) where T : Freezable
		{
			obj.Freeze();
			return obj;
		}

		/// <summary>
		/// The model cell, row header (column null), column header (row null) or nothing at a point.
		/// </summary>
		FastGridCellAddress? HitTest(Point p)
		{
			if (p.X >= CellAreaWidth || p.Y >= CellAreaHeight)
				return null;
			int? row = null, column = null;
			if (p.Y >= _headerHeight)
			{
				var r = _rowLayout.FirstOrDefault(x => p.Y >= x.Item2 && p.Y < x.Item2 + x.Item3);
				if (r == null)
					return null;
				row = r.Item1;
			}
			if (p.X >= _rowHeaderWidth)
			{
				var c = _columnLayout.FirstOrDefault(x => p.X >= x.Item2 && p.X < x.Item2 + x.Item3);
				if (c == null)
					return null;
				column = c.Item1;
			}
			return new FastGridCellAddress(row, column, row == null && column == null);
		}

		/// <summary>
		/// The column whose right border in the header is within 3 pixels of the point.
		/// </summary>
		int? ResizeColumnAt(Point p)
		{
			if (p.Y >= _headerHeight)
				return null;
			var c = _columnLayout.FirstOrDefault(x => Math.Abs(p.X - (x.Item2 + x.Item3)) <= 3);
			return c == null ? (int?)null : c.Item1;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			Focus();
			var p = e.GetPosition(this);
			_resizeColumn = ResizeColumnAt(p);
			if (_resizeColumn.HasValue)
			{
				_resizeStartX = p.X;
				_resizeStartWidth = GetColumnWidth(_resizeColumn.Value);
				CaptureMouse();
				return;
			}
			var hit = HitTest(p);
			if (hit == null || Model == null)
				return;
			var address = hit.Value;
			if (!address.Row.HasValue && address.Column.HasValue)
			{
				var args = new ColumnClickEventArgs(address.Column.Value);
				if (ColumnHeaderClick != null)
					ColumnHeaderClick(this, args);
				return;
			}
			foreach (var area in _commandAreas)
			{
				if (area.Item1.Contains(p))
				{
					bool handled = false;
					Model.HandleCommand(this, area.Item2, area.Item3, ref handled);
					if (handled)
						return;
				}
			}
			if (address.Row.HasValue && !address.Column.HasValue)
			{
				_current = new FastGridCellAddress(address.Row, _firstColumn);
				_anchor = _current;
				_selected = new HashSet<FastGridCellAddress>(Enumerable.Range(0, ColumnCount).Select(c => new FastGridCellAddress(address.Row, c)));
				InvalidateVisual();
				OnSelectionChanged(true);
				return;
			}
			if (address.IsCell)
			{
				SetCurrent(address, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
				if (e.ClickCount == 2)
				{
					BeginEdit(null);
					return;
				}
				_selecting = true;
				CaptureMouse();
			}
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			_resizeColumn = null;
			_selecting = false;
			if (IsMouseCaptured)
				ReleaseMouseCapture();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var p = e.GetPosition(this);
			if (_resizeColumn.HasValue)
			{
				_columnWidths[_resizeColumn.Value] = Math.Max(MinColumnWidth, _resizeStartWidth + p.X - _resizeStartX);
				InvalidateVisual();
				return;
			}
			Cursor = ResizeColumnAt(p).HasValue ? Cursors.SizeWE : null;
			var hit = HitTest(p);
			if (_selecting && hit.HasValue && hit.Value.IsCell && hit.Value != _current)
				SetCurrent(hit.Value, true, false);
			if (hit != _hover)
			{
				_hover = hit;
				UpdateToolTip();
				InvalidateVisual();
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			_hover = null;
			InvalidateVisual();
		}

		/// <summary>
		/// The hovered cell's tooltip, shown always or only when its text was cut off in the last drawing.
		/// </summary>
		void UpdateToolTip()
		{
			object tip = null;
			if (_hover.HasValue && _hover.Value.IsCell && Model != null)
			{
				var cell = Model.GetCell(this, _hover.Value.Row.Value, _hover.Value.Column.Value);
				if (cell != null)
				{
					if (cell.ToolTipVisibility == TooltipVisibilityMode.Always)
						tip = cell.ToolTipText;
					else if (_trimmed.Contains(_hover.Value))
						tip = cell.ToolTipText ?? String.Join(" ", Enumerable.Range(0, cell.BlockCount).Select(cell.GetBlock).Where(b => b != null && b.BlockType == FastGridBlockType.Text).Select(b => b.TextData));
				}
			}
			if (!Equals(ToolTip, tip))
				ToolTip = tip;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			int step = e.Delta > 0 ? -3 : 3;
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
				ScrollTo(_firstRow, _firstColumn + Math.Sign(step));
			else
				ScrollTo(_firstRow + step, _firstColumn);
			e.Handled = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (_editCell != null)
			{
				if (e.Key == Key.Enter)
					CommitEdit();
				else if (e.Key == Key.Escape)
					EndEdit();
				e.Handled = e.Key == Key.Enter || e.Key == Key.Escape;
				return;
			}
			if (Model == null || RowCount == 0 || ColumnCount == 0)
				return;
			int row = _current.Row ?? 0, column = _current.Column ?? 0, page = Math.Max(1, FullyVisibleRows() - 1);
			bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
			switch (e.Key)
			{
				case Key.Up: row--; break;
				case Key.Down: row++; break;
				case Key.Left: column--; break;
				case Key.Right: column++; break;
				case Key.PageUp: row -= page; break;
				case Key.PageDown: row += page; break;
				case Key.Home: column = 0; if (ctrl) row = 0; break;
				case Key.End: column = ColumnCount - 1; if (ctrl) row = RowCount - 1; break;
				case Key.F2: BeginEdit(null); e.Handled = true; return;
				case Key.Delete: HandleCommand(_current, DeleteRowsCommand); e.Handled = true; return;
				case Key.Insert: HandleCommand(_current, InsertRowCommand); e.Handled = true; return;
				default: return;
			}
			row = Math.Max(0, Math.Min(RowCount - 1, row));
			column = Math.Max(0, Math.Min(ColumnCount - 1, column));
			SetCurrent(new FastGridCellAddress(row, column), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), false);
			ScrollCurrentCellIntoView();
			e.Handled = true;
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (_editCell == null && !String.IsNullOrEmpty(e.Text) && !Char.IsControl(e.Text[0]))
				e.Handled = BeginEdit(e.Text);
		}

		/// <summary>
		/// Opens the text box over the current cell with the cell's edit text, or with the typed text that
		/// replaces it; false when the cell can't be edited (GetEditText gives null).
		/// </summary>
		bool BeginEdit(string typed)
		{
			var cell = Model != null && _current.IsCell && _current.Row < RowCount && _current.Column < ColumnCount
				? Model.GetCell(this, _current.Row.Value, _current.Column.Value) as IFastGridEditableCell : null;
			var text = cell != null ? cell.GetEditText() : null;
			if (text == null)
				return false;
			ScrollCurrentCellIntoView();
			_editCell = cell;
			_editText = text;
			_editor.Text = typed ?? text;
			_editor.Visibility = Visibility.Visible;
			InvalidateArrange();
			_editor.Focus();
			if (typed != null)
				_editor.SelectionStart = typed.Length;
			else
				_editor.SelectAll();
			return true;
		}

		/// <summary>
		/// Closes the text box and hands the text to the cell when it was changed.
		/// </summary>
		void CommitEdit()
		{
			var cell = _editCell;
			if (cell == null)
				return;
			var text = _editor.Text;
			EndEdit();
			if (text != _editText)
				cell.SetEditText(text);
		}

		void EndEdit()
		{
			if (_editCell == null)
				return;
			_editCell = null;
			// Focus goes back to the grid only from the text box, not from where the user moved it.
			if (_editor.IsKeyboardFocused)
				Focus();
			_editor.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// The current cell's place in the last drawing; empty when it is out of view.
		/// </summary>
		Rect EditorRect()
		{
			var row = _rowLayout.FirstOrDefault(r => r.Item1 == _current.Row);
			var col = _columnLayout.FirstOrDefault(c => c.Item1 == _current.Column);
			return row == null || col == null ? new Rect() : new Rect(col.Item2, row.Item2, col.Item3, row.Item3);
		}

		/// <summary>
		/// Moves the current cell; with extend the selection becomes the rectangle from the anchor, with
		/// toggle the cell is added or removed, otherwise it is the only selected cell.
		/// </summary>
		void SetCurrent(FastGridCellAddress address, bool extend, bool toggle)
		{
			_current = address;
			if (extend && _anchor.IsCell)
			{
				_selected = new HashSet<FastGridCellAddress>();
				int r0 = Math.Min(_anchor.Row.Value, address.Row.Value), r1 = Math.Max(_anchor.Row.Value, address.Row.Value);
				int c0 = Math.Min(_anchor.Column.Value, address.Column.Value), c1 = Math.Max(_anchor.Column.Value, address.Column.Value);
				for (int r = r0; r <= r1; r++)
					for (int c = c0; c <= c1; c++)
						_selected.Add(new FastGridCellAddress(r, c));
			}
			else
			{
				_anchor = address;
				if (toggle)
				{
					if (!_selected.Remove(address))
						_selected.Add(address);
				}
				else
				{
					_selected = new HashSet<FastGridCellAddress> { address };
				}
			}
			InvalidateVisual();
			OnSelectionChanged(true);
		}

		void OnSelectionChanged(bool byUser)
		{
			if (SelectedCellsChanged != null)
				SelectedCellsChanged(this, new SelectionChangedEventArgs(byUser));
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			InvalidateVisual();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			InvalidateVisual();
		}
	}
}
