/*
 * View models for single settings of a map style item. MapEnumValueModel adds a list of choices to
 * the string-valued base class. MapIntValueModel holds an integer setting with the same set,
 * simple and advanced switches. Every setter raises change notification and then calls
 * Layer.ChangedThis and StyleItem.ChangedDisplayText, so the layer and the item's summary text
 * follow each edit.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;

namespace TeldaVan.Core.Maps
{
    public class MapEnumValueModel : MapValueModelBase
    {
        public List<string> AvailableValues { get; set; }

        public MapEnumValueModel(MapLayer layer, MapStyleItemModel styleItem, string title, string defaultValue, IEnumerable<string> availableValues)
            : base(layer, styleItem, title, defaultValue)
        {
            // The values are copied into a new list, so later changes to the passed sequence do
            // not affect it.
            AvailableValues = new List<string>(availableValues);
        }

    }

    public class MapIntValueModel : ViewModelBase
    {
        public MapLayer Layer { get; private set; }
        public MapStyleItemModel StyleItem { get; private set; }

        public MapIntValueModel(MapLayer layer, MapStyleItemModel styleItem, string title, int defaultValue)
        {
            // Layer is not yet assigned here, so the field is set directly rather than through the
            // setter, which calls Layer.ChangedThis.
            _selectedValue = defaultValue;
            Title = title;  
            Layer = layer;
            StyleItem = styleItem;
        }

        public string Title { get; private set; }


        private int _selectedValue;
        [DbShell.Driver.Common.Utility.XmlElem]
        public int SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                _selectedValue = value;
                NotifyChanged("SelectedValue");
                Layer.ChangedThis();
                StyleItem.ChangedDisplayText();
            }
        }

        private bool _isAdvanced  =false;
        [DbShell.Driver.Common.Utility.XmlElem]
        public bool IsAdvanced
        {
            get { return _isAdvanced; }
            set { _isAdvanced = value; ChangedAdvanced(); }
        }

        /// <summary>
        /// Derived from IsSet and IsAdvanced, so ChangedAdvanced raises its notification whenever
        /// either of them changes.
        /// </summary>
        public bool IsSimple
        {
            get { return IsSet && !IsAdvanced; }
        }
        private bool _isSet = false;
        [DbShell.Driver.Common.Utility.XmlElem]
        public bool IsSet
        {
            get { return _isSet; }
            set { _isSet = value; ChangedAdvanced(); }
        }

        private void ChangedAdvanced()
        {
            NotifyChanged("IsAdvanced");
            NotifyChanged("IsSimple");
            NotifyChanged("IsSet");
            Layer.ChangedThis();
            StyleItem.ChangedDisplayText();
        }


        private string _sourceColumn;
        [DbShell.Driver.Common.Utility.XmlElem]
        public string SourceColumn
        {
            get { return _sourceColumn; }
            set
            {
                _sourceColumn = value;
                NotifyChanged("SourceColumn");
                Layer.ChangedThis();
                StyleItem.ChangedDisplayText();
            }
        }

        public void ChangedDb()
        {
        }

        /// <summary>
        /// An unset setting yields null. A simple setting returns the fixed number as text, so 5
        /// gives "5". An advanced one returns the point's SourceColumn value converted with
        /// SafeToString, with no numeric parsing.
        /// </summary>
        public string GetValue(GeoPoint pt)
        {
            if (!IsSet)
                return null;

            if (!IsAdvanced)
                return SelectedValue.ToString();

            return pt.GetValue(SourceColumn).SafeToString();
        }
    }


}
