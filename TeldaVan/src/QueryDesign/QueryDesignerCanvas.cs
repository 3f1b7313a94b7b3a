/*
 * Canvas onto which tables are dragged to add them to a QueryDesignSubqueryModel. Drag enter and
 * drag over read the "ArrayOfAppObjects" payload and allow a copy only if it yields usable tables.
 * A drop passes those tables and the drop point to Model.AddTables. Measuring reports the extent
 * of the children plus a margin.
 */
namespace TeldaVan.QueryDesign
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media;
	using Core;
	using Core.AppObjects;
	using Core.QueryDesign;

	public class QueryDesignerCanvas: Canvas
	{
		/// <summary>
		/// Time of the last handled drop. MinValue lets the first drop through.
		/// </summary>
		private DateTime _lastDrop = DateTime.MinValue;

		public QueryDesignerCanvas()
		{
			AllowDrop = true;
			Background = Brushes.White;
            
            MinWidth = 3000;
            MinHeight = 3000;
		}

		public QueryDesignSubqueryModel Model
		{
			get { return (QueryDesignSubqueryModel) this.DataContext; }
		}

		/// <summary>
		/// Valid portable views are wrapped as PortableViewAppObject. Table objects are kept only
		/// if they are on the same server as Model.Designer, and other objects are skipped. A
		/// missing payload gives an empty array.
		/// </summary>
		private TableDataAppObject[] ExtractTables (IDataObject obj) 
		{
			// DRAG-DROP NEW TABLE ON CANVAS

			AppObject[] arrayOfAppTables = (AppObject[]) obj.GetData ("ArrayOfAppObjects");

			if (arrayOfAppTables == null) {
				return new TableDataAppObject[0];
			}

			var results = new List<TableDataAppObject> ();

			foreach (AppObject appObject in arrayOfAppTables)
			{
				var viewobject = appObject as SqlScriptAppObject;
				if (viewobject != null && viewobject.IsValidPortableView) {
					results.Add (new PortableViewAppObject (viewobject.Item));
					continue;
				}
				var tableObject = appObject as TableDataAppObject;
				if (tableObject != null && tableObject.IsOnSameServer(Model.Designer)){
					results.Add (tableObject);
				}
			}

			return results.ToArray ();
		}

		protected override void OnDragOver (DragEventArgs e)
		{
			base.OnDragOver (e);

			if (this.ExtractTables(e.Data).Length > 0) {
				e.Effects = DragDropEffects.Copy;
			} else {
				e.Effects = DragDropEffects.None;
			}

			e.Handled = true;
		}

		protected override void OnDrop (DragEventArgs e)
		{
			base.OnDrop (e);

			// A drop within half a second of the previous one is ignored and left unhandled. For
			// example, a drop at 10.3 s after one at 10.0 s is ignored.
			if (DateTime.Now - _lastDrop < TimeSpan.FromSeconds (0.5)) {
				return;
			}

			Model.AddTables(this.ExtractTables(e.Data), e.GetPosition(this));
			e.Handled = true;

			// The timestamp is taken only after the tables have been added.
			_lastDrop = DateTime.Now;
		}

		protected override void OnDragEnter (DragEventArgs e)
		{
			// Uses the same test as OnDragOver, so the cursor shows copy or none from the moment
			// of entry.
			if (this.ExtractTables(e.Data).Length > 0) {
				e.Effects = DragDropEffects.Copy;
			} else {
				e.Effects = DragDropEffects.None;
			}

			e.Handled = true;
		}

		protected override void OnMouseUp (MouseButtonEventArgs e)
		{
			base.OnMouseUp (e);
		}

		/// <summary>
		/// Takes each child's right and bottom edge, treating a NaN position as 0, and keeps the
		/// largest, then adds 10. For example, a child at left 100 with width 200 makes the width
		/// at least 310.
		/// </summary>
		public Size MeasureSize(Size constraint)
		{
			var size = new Size();
			foreach (UIElement child in this.InternalChildren)
			{
				double x = Canvas.GetLeft(child);
				double y = Canvas.GetTop(child);
				x = double.IsNaN(x) ? 0 : x;
				y = double.IsNaN(y) ? 0 : y;

				child.Measure(constraint);
				var childSize = child.DesiredSize;
				if (!double.IsNaN(childSize.Width) && !double.IsNaN(childSize.Height))
				{
					size.Width = Math.Max(size.Width, x + childSize.Width);
					size.Height = Math.Max(size.Height, y + childSize.Height);
				}

			}

			size.Width += 10;
			size.Height += 10;
			return size;
		}

		/// <summary>
		/// The framework still raises this result to the 3000 by 3000 MinWidth and MinHeight.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			// this allows the surface to grow a bit when I drag a control to the edge.
			return MeasureSize(constraint);
		}
	}
}
