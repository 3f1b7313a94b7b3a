/*
 * Lets a diagram zoom control accept dragged tables. Drag enter and drag over show a copy cursor
 * only when the dragged data holds at least one TableAppObject. A drop passes those tables and the
 * drop point to the DiagramViewModel set as DataContext.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TeldaVan.Core.Diagrams;
using TeldaVan.Core.AppObjects;
using WPFExtensions.Controls;

namespace TeldaVan.Diagrams
{
    public class DiagramZoomControl : ZoomControl{

        /// <summary>
        /// A DataContext of another type makes this cast throw, and a null DataContext gives null.
        /// </summary>
        public DiagramViewModel Model { get { return (DiagramViewModel)DataContext; } }

        public DiagramZoomControl(){
            AllowDrop = true;
        }
        TableAppObject[] ExtractTables(IDataObject obj){
            // Reads the "ArrayOfAppObjects" format. When that data is absent, the result is an
            // empty array, and any non-table objects are dropped.
            AppObject[] objs = (AppObject[])obj.GetData("ArrayOfAppObjects");
            if(objs == null)
                return new TableAppObject[0];
            List<TableAppObject> res = new List<TableAppObject>();
            foreach (AppObject o in objs)
                if (o is TableAppObject)
                    res.Add((TableAppObject)o);
            return res.ToArray();
        }
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            if (ExtractTables(e.Data).Length > 0)
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            // The drop point is measured relative to this zoom control. The tables come from the
            // same filter as the drag checks.
            Model.AddTables(ExtractTables(e.Data), e.GetPosition(this));
            e.Handled = true;
        }
        protected override void OnDragEnter(DragEventArgs e)
        {
            if (ExtractTables(e.Data).Length > 0)
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }
}
