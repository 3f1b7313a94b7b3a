/*
 * Base for a table box on the designer surface. It holds position and stacking order, and forwards
 * remove, click and bring-to-front to the owning designer view model. It saves itself together
 * with those columns that carry settings. Subclasses supply the column list and unique name. They
 * can also hook Modify, FillFromDatabase, AddNonExistingColumn and ChangeTableAlias, which do
 * nothing by default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DesignerTools
{
    public abstract class DesignerTableBase: DesignerItemBase
    {
        public abstract List<DesignerColumnBase> ColumnsBase { get; }
        public abstract DesignerViewModelBase DesignerBase { get; }
        public abstract String UniqueName { get; }
        public ICommand RemoveTableCommand { get; private set; }
        public ICommand ChangeTableAliasCommand { get; private set; }

        public DesignerTableBase()
        {
            RemoveTableCommand = new RelayCommand(p => RemoveTable());
            ChangeTableAliasCommand = new RelayCommand(p => ChangeTableAlias());
        }

        protected virtual void ChangeTableAlias()
        {

        }

        /// <summary>
        /// Persisted through XmlElem. Every set, including one made by XML load or FixPositions,
        /// also calls Modify.
        /// </summary>
        [XmlElem]
        public double Left
        {
            get { return _left; }
            set
            {
                _left = value;
                NotifyChanged("Left");
                Modify();
            }
        }

        [XmlElem]
        public double Top
        {
            get { return _top; }
            set
            {
                _top = value;
                NotifyChanged("Top");
                Modify();
            }
        }

        public virtual void Modify()
        {
        }

        /// <summary>
        /// Stacking order; the designer's BringToFront renumbers it from 1 across all tables.
        /// </summary>
        int _zIndex = 0;

        public int ZIndex
        {
            get { return _zIndex; }
            set
            {
                _zIndex = value;
                NotifyChanged("ZIndex");
            }
        }

        public void BringToFront()
        {
            DesignerBase.BringToFront(this);
        }

        private void RemoveTable()
        {
            DesignerBase.RemoveTableBase(this);
        }

        public virtual void OnClick()
        {
            DesignerBase.OnTableClick(this);
        }

        private double _left;
        private double _top;

        /// <summary>
        /// Only columns whose IsSomethingAssigned is true get a Column element, so columns with no
        /// settings are not written.
        /// </summary>
        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
            foreach (var col in ColumnsBase.Where(x => x.IsSomethingAssigned))
            {
                col.SaveToXml(xml.AddChild("Column"));
            }
        }

        /// <summary>
        /// Order matters: properties come first, then FillFromDatabase builds the columns, then
        /// each saved Column element is matched by its Name attribute and its properties restored.
        /// A name that is not found goes to AddNonExistingColumn; with the default null result, the
        /// element is skipped.
        /// </summary>
        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadProperties(this, xml);
            FillFromDatabase();
            foreach (XmlElement xmlcol in xml.SelectNodes("Column"))
            {
                var name = xmlcol.GetAttribute("Name");
                var col = ColumnsBase.FirstOrDefault(c => c.ColumnName == name);
                if (col == null)
                {
                    col = AddNonExistingColumn(name);
                }
                if (col != null)
                {
                    XmlTool.LoadProperties(col, xmlcol);
                }
            }
        }

        /// <summary>
        /// Returning null makes LoadFromXml ignore saved settings for columns the table no longer
        /// has.
        /// </summary>
        protected virtual DesignerColumnBase AddNonExistingColumn(string name)
        {
            return null;
        }

        public virtual void FillFromDatabase()
        {
        }

        public override string ToString()
        {
            return UniqueName;
        }

        public virtual string HeaderColor
        {
            get
            {
                return "#8080FF";
            }
        }
    }
}
