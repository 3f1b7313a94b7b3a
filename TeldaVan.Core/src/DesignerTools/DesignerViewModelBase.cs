/*
 * Holds a designer diagram as one observable Items collection of tables and references. It handles
 * the derived table and reference lists, z-order, highlighting of a reference's columns, drag and
 * drop markers, removal, XML persistence and placement requests. Every change to Items
 * re-announces the derived lists and sends a Messenger message asking the view to place
 * references. PlaceAddedTables sends a similar message for newly added tables. Subclasses create
 * the concrete tables and references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Threading;

namespace TeldaVan.Core.DesignerTools
{
    public class PlaceDesignerReferencesMessage
    {
        public DesignerViewModelBase Diagram;

        public PlaceDesignerReferencesMessage(DesignerViewModelBase diagram)
        {
            Diagram = diagram;
        }
    }

    public class PlaceDesignerTablesMessage
    {
        public DesignerViewModelBase Designer;
        public List<DesignerTableBase> Tables;

        public PlaceDesignerTablesMessage(DesignerViewModelBase designer, IEnumerable<DesignerTableBase> tables)
        {
            Designer = designer;
            Tables = tables.ToList();
        }
    }

    public abstract class DesignerViewModelBase: ViewModelBase
    {
        public ObservableCollection<DesignerItemBase> Items { get; private set; }

        /// <summary>
        /// Rebuilt from Items on every read, so callers get a fresh list; removing from it does not
        /// change the diagram.
        /// </summary>
        public List<DesignerTableBase> TablesBase
        {
            get
            {
                return Items.OfType<DesignerTableBase>().ToList();
            }
        }

        public List<DesignerTableBase> TablesBaseSortedByName
        {
            get
            {
                return TablesBase.OrderBy(x => x.ToString()).ToList();
            }
        }

        public IEnumerable<DesignerReferenceBase> ReferencesBase
        {
            get
            {
                return Items.OfType<DesignerReferenceBase>().ToList();
            }
        }

        public DesignerViewModelBase()
        {
            Items = new ObservableCollection<DesignerItemBase>();
            Items.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>
        /// Any add, remove or reset of Items re-announces the derived lists and calls both virtual
        /// hooks, so subclasses see every change.
        /// </summary>
        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnItemsChanged();
            OnDiagramClick();
            NotifyChanged("TablesBase");
            NotifyChanged("TablesBaseSortedByName");
            NotifyChanged("ReferencesBase");
        }

        /// <summary>
        /// The base behavior asks listeners through Messenger to re-place the references; an
        /// override that skips the base call also skips that message.
        /// </summary>
        protected virtual void OnItemsChanged()
        {
            NotifyChanged("IsEmptyDiagram");
            Messenger.Default.Send(new PlaceDesignerReferencesMessage(this));
        }

        public bool IsEmptyDiagram
        {
            get
            {
                return Items.Count == 0;
            }
        }

        /// <summary>
        /// Orders the tables by ZIndex, moves the given table to the end and renumbers from 1. For
        /// example, with A=1, B=2 and C=3, bringing A forward gives B=1, C=2, A=3.
        /// </summary>
        public void BringToFront(DesignerTableBase table)
        {
            var tables = TablesBase.SortedByKey<DesignerTableBase, int>(x => x.ZIndex).ToList();
            tables.Remove(table);
            tables.Add(table);
            for (int i = 0; i < tables.Count; i++)
            {
                tables[i].ZIndex = i + 1;
            }
        }

        public abstract void AddReferenceBase(DesignerColumnBase col1, DesignerColumnBase col2);

        /// <summary>
        /// Shifts all tables so the smallest Left and Top are not below 0. For example, Lefts of
        /// -30 and 50 become 0 and 80; there is no shift when all are already 0 or more.
        /// </summary>
        public void FixPositions()
        {
            if (!TablesBase.Any())
                return;
            var minLeft = TablesBase.Min(x => x.Left);
            if (minLeft < 0)
                TablesBase.ForEach(x => x.Left -= minLeft);

            var minTop = TablesBase.Min(x => x.Top);
            if (minTop < 0)
                TablesBase.ForEach(x => x.Top -= minTop);
        }

        public virtual void OnTableClick(DesignerTableBase table)
        {
        } 

        public virtual void OnReferenceClick(DesignerReferenceBase fk)
        {
        }

        public abstract void AddTables(IEnumerable<TableDataAppObject> tables, Point? pt = null);

        public virtual void OnDiagramClick()
        {
        }

        DesignerReferenceBase highlightedJoin;

        /// <summary>
        /// Resets the previous reference's columns to 0, then numbers the new reference's column
        /// pairs from 1, so both columns of a pair share a number. Passing null only clears.
        /// </summary>
        public void HightlightReference(DesignerReferenceBase join)
        {
            if (highlightedJoin != null)
            {
                foreach (var colpair in highlightedJoin.ColumnsBase)
                {
                    if (colpair.ColumnBase1 != null)
                        colpair.ColumnBase1.HightlightColumn = 0;
                    if (colpair.ColumnBase2 != null)
                        colpair.ColumnBase2.HightlightColumn = 0;
                }
            }

            highlightedJoin = join;

            if (highlightedJoin != null)
            {
                int index = 1;
                foreach (var colpair in highlightedJoin.ColumnsBase)
                {
                    if (colpair.ColumnBase1 != null)
                        colpair.ColumnBase1.HightlightColumn = index;
                    if (colpair.ColumnBase2 != null)
                        colpair.ColumnBase2.HightlightColumn = index;
                    index++;
                }
            }
        }

        private DesignerColumnBase _dragColumn;
        private DesignerColumnBase _dropColumn;

        /// <summary>
        /// Only one column carries the dragged flag at a time, and passing null clears it;
        /// SetDropColumn works the same way for the drop target.
        /// </summary>
        public void SetDragColumn(DesignerColumnBase col)
        {
            if (_dragColumn != null)
                _dragColumn.IsDraggedColumn = false;
            _dragColumn = col;
            if (_dragColumn != null)
                _dragColumn.IsDraggedColumn = true;
        }

        public void SetDropColumn(DesignerColumnBase col)
        {
            if (_dropColumn != null)
                _dropColumn.IsDropTargetColumn = false;
            _dropColumn = col;
            if (_dropColumn != null)
                _dropColumn.IsDropTargetColumn = true;
        }

        public void ClearDragDrop()
        {
            SetDropColumn(null);
            SetDragColumn(null);
        }

        /// <summary>
        /// ReferencesBase returns a copy, so references can be removed from Items inside the loop;
        /// every reference touching the table is removed with it.
        /// </summary>
        public virtual void RemoveTableBase(DesignerTableBase table)
        {
            Items.Remove(table);
            foreach (var fk in ReferencesBase)
            {
                if (fk.TableBase1 == table || fk.TableBase2 == table)
                {
                    Items.Remove(fk);
                }
            }
        }

        public virtual void RemoveReferenceBase(DesignerReferenceBase fk)
        {
            Items.Remove(fk);
        }

        public DesignerTableBase FindTableByUniqueName(String name)
        {
            return TablesBase.FirstOrDefault(x => x.UniqueName == name);
        }

        public virtual void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
            foreach (var tbl in TablesBase)
            {
                tbl.SaveToXml(xml.AddChild("Table"));
            }
            foreach (var fk in ReferencesBase)
            {
                fk.SaveToXml(xml.AddChild("Reference"));
            }
        }

        /// <summary>
        /// Tables are added before any reference is loaded, because reference loading resolves
        /// table names through FindTableByUniqueName over Items. References whose tables are not
        /// found are not added.
        /// </summary>
        public virtual void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadProperties(this, xml);
            foreach (XmlElement tblel in xml.SelectNodes("Table"))
            {
                var tbl = CreateTable();
                tbl.LoadFromXml(tblel);
                Items.Add(tbl);
            }
            foreach (XmlElement refel in xml.SelectNodes("Reference"))
            {
                var fk = CreateReference();
                if (fk.LoadFromXml(refel))
                {
                    Items.Add(fk);
                }
            }
        }

        protected abstract DesignerTableBase CreateTable();

        protected abstract DesignerReferenceBase CreateReference();

        /// <summary>
        /// The message is queued twice at ApplicationIdle, so it is sent only after the dispatcher
        /// has gone idle twice, behind pending higher-priority work such as layout and render. An
        /// empty list sends nothing.
        /// </summary>
        public void PlaceAddedTables(List<DesignerTableBase> added)
        {
            if (added.Count > 0)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                    {
                        Messenger.Default.Send(new PlaceDesignerTablesMessage(this, added));
                    }));
                }));
            }
        }
    }
}
