/*
 * Accepts drags of table app objects onto the designer surface and sizes itself to fit what is
 * placed on it. ExtractTables reads the "ArrayOfAppObjects" entry of the drag data and keeps only
 * TableAppObject items. The drag enter and drag over handlers use it to show Copy or None, and
 * OnDrop passes the tables and the drop point to the bound designer view model. Measuring returns
 * the bounding box of all children plus a margin, and the framework still applies the 3000
 * minimums set in the constructor.
 */
namespace TeldaVan.DesignerTools
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;
    using System.Collections.Generic;
    using System.Linq;
    using TeldaVan.Core.AppObjects;
    using System;
    using TeldaVan.Core.DesignerTools;

    public class DesignerCanvas : Canvas 
    {
        private DateTime _lastDrop;

        public DesignerCanvas()
        {
            AllowDrop = true;
            Background = Brushes.White;
            MinWidth = 3000;
            MinHeight = 3000;
        }

        public DesignerViewModelBase Model
        {
            get { return (DesignerViewModelBase) DataContext; }
        }

        private TableAppObject[] ExtractTables(IDataObject obj)
        {
            // GetData yields null when the format is absent, which gives an empty array. Other app
            // object types are dropped, and the tables keep their order.
            AppObject[] objs = (AppObject[]) obj.GetData("ArrayOfAppObjects");
            
            if (objs == null)
            {
                return new TableAppObject[] {};
            }

            List<TableAppObject> res = new List<TableAppObject>();
            
            // filtering objects
            foreach (AppObject o in objs)
            {
                TableAppObject tobj = o as TableAppObject;
                
                if (tobj == null)
                {
                    continue;
                }

                res.Add(tobj);    
            }

            return res.ToArray();
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);

            if (ExtractTables(e.Data).Length > 0)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);

            // TEMP fix to ultra fast DROP
            if (DateTime.Now - _lastDrop < TimeSpan.FromSeconds(.5))
            {
                return;
            }

            // The point is taken relative to this canvas, so it is in the same coordinates as the
            // children's Canvas.Left and Canvas.Top.
            Model.AddTables(ExtractTables(e.Data), e.GetPosition(this));

            e.Handled = true;

            _lastDrop = DateTime.Now;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            if (ExtractTables(e.Data).Length > 0)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
        }

        public Size MeasureSize(Size constraint)
        {
            Size r = new Size();
            
            // A child with no Left or Top counts as 0. Each child is measured with the given
            // constraint, and the size grows to its right and bottom edges. For example, children
            // at (100, 50) sized 200 by 80 and at (400, 300) sized 150 by 100 give 550 by 400,
            // which becomes 560 by 410 after the margin.
            foreach (UIElement element in InternalChildren)
            {
                double x = Canvas.GetLeft(element);
                double y = Canvas.GetTop(element);

                x = double.IsNaN(x) ? 0 : x;
                y = double.IsNaN(y) ? 0 : y;

                element.Measure(constraint);
                Size s = element.DesiredSize;

                if (!double.IsNaN(s.Width) && !double.IsNaN(s.Height))
                {
                    r.Width = Math.Max(r.Width, x + s.Width);
                    r.Height = Math.Max(r.Height, y + s.Height);
                }
            }

            r.Width += 10;
            r.Height += 10;

            return r;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return MeasureSize(constraint);
        }
    }
}
