/*
 * Base for a column shown in a designer table. It adds drag, drop-target and highlight flags to
 * the filter model, and the designer view model sets them. Each flag raises a change notification
 * for binding. SaveToXml writes the column's properties plus a Name attribute, which the owning
 * table matches on load to restore the column's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TeldaVan.Core.Filtering;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DesignerTools
{
    public abstract class DesignerColumnBase: ColumnFilterModel
    {
        public abstract String ColumnName { get; }

        private bool isDraggedColumn;

        public int HightlightColumn
        {
            get { return hightlightColumn; }
            set
            {
                hightlightColumn = value;
                NotifyChanged("HightlightColumn");
            }
        }

        public bool IsDraggedColumn
        {
            get { return isDraggedColumn; }
            set
            {
                isDraggedColumn = value;
                NotifyChanged("IsDraggedColumn");
            }
        }

        private bool isDropTargetColumn;

        private int hightlightColumn;

        public bool IsDropTargetColumn
        {
            get { return isDropTargetColumn; }
            set
            {
                isDropTargetColumn = value;
                NotifyChanged("IsDropTargetColumn");
            }
        }

        public abstract DesignerTableBase TableBase { get; }

        public virtual bool IsSomethingAssigned
        {
            get { return false; }
        }

        /// <summary>
        /// Name is set after the property dump, so it always holds ColumnName;
        /// DesignerTableBase.LoadFromXml reads this attribute to find the column again.
        /// </summary>
        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
            xml.SetAttribute("Name", ColumnName);
        }

        public override string ToString()
        {
            return ColumnName;
        }

        /// <summary>
        /// The base returns a new empty list on each read, so AnyAdditionalImages stays false
        /// unless a subclass overrides this.
        /// </summary>
        public virtual List<string> AdditionalImages
        {
            get
            {
                return new List<string>();
            }
        }

        public bool AnyAdditionalImages
        {
            get
            {
                return AdditionalImages.Any();
            }
        }

        /// <summary>
        /// Subclasses call this when their images change, since both the list and the derived flag
        /// are computed properties with no notification of their own.
        /// </summary>
        protected void ChangedAdditionalImages()
        {
            NotifyChanged("AdditionalImages");
            NotifyChanged("AnyAdditionalImages");
        }
    }
}
