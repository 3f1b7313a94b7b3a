/*
 * A column filter attached to one style item that decides which points the item applies to. Accept
 * evaluates the parsed filter against a point. Edits to the column or the filter refresh the layer
 * and the item's display text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using DbShell.Driver.Common.CommonTypeSystem;
using TeldaVan.Core.Filtering;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Maps
{
    public class MapStyleCondition : ColumnFilterModel
    {
        public MapLayer Layer { get; private set; }

        public MapStyleItemModel StyleItem { get; private set; }


        public MapStyleCondition(MapLayer layer, MapStyleItemModel styleItem)
        {
            Layer = layer;
            StyleItem = styleItem;
        }


        public bool Accept(GeoPoint pt)
        {
            var flt = FilterCondition;
            // No filter means the condition matches every point.
            if (flt == null)
                return true;
            return flt.EvalCondition(pt);
        }

        private string _ColumnName;
        [XmlElem]
        public string ColumnName
        {
            get { return _ColumnName; }
            // Drops the filter parsed for the previous column, so it is not reused with the new
            // one.
            set { _ColumnName = value; NotifyChanged("ColumnName"); StyleItem.ChangedDisplayText(); ClearParsedFilter(); }
        }


        public override DbTypeBase CommonType
        {
            get
            {
                // An unknown or unset column falls back to a string type.
                return Layer.AvailableColumns.FirstOrDefault(x => x.Name == ColumnName)?.CommonType ?? new DbTypeString();
            }
        }

        public override DmlfExpression CreatePlaceholderExpression()
        {
            var ph = new DmlfPlaceholderExpression();
            ph.Value = ColumnName;
            return ph;
        }

        protected override void ClearFilter()
        {
            base.ClearFilter();
            // Clearing removes the whole condition from its style item instead of leaving an empty
            // filter.
            StyleItem.Conditions.Remove(this);
            StyleItem.ChangedDisplayText();
        }

        protected override bool ClearFilterEnabled()
        {
            return true;
        }

        public override void OnFilterChanged()
        {
            base.OnFilterChanged();
            Layer.ChangedThis();
            StyleItem.ChangedDisplayText();
        }

    }
}
