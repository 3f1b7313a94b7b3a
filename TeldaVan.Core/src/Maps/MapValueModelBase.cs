/*
 * Base for string-valued settings of a style item. A setting is unset, simple (a fixed
 * SelectedValue) or advanced. When advanced, ValueStyle chooses between reading SourceColumn from
 * each point and building a key from KeyColumns. Every setter raises notification and calls
 * Layer.ChangedThis and StyleItem.ChangedDisplayText.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Maps
{
    public abstract class MapValueModelBase : ViewModelBase
    {
        public MapLayer Layer { get; private set; }
        public MapStyleItemModel StyleItem { get; private set; }

        public MapValueModelBase(MapLayer layer, MapStyleItemModel styleItem, string title, string defaultValue)
        {
            // Set through the field because Layer and StyleItem are still unassigned, and the
            // property setter calls both.
            _selectedValue = defaultValue;
            Title = title;
            Layer = layer;
            StyleItem = styleItem;
            // Layer must already be assigned here, since the column set is built for it.
            KeyColumns = new ColumnSetModel(Layer);
        }

        public string Title { get; private set; }


        private string _selectedValue;
        [DbShell.Driver.Common.Utility.XmlElem]
        public string SelectedValue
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

        private bool _isAdvanced = false;
        [DbShell.Driver.Common.Utility.XmlElem]
        public bool IsAdvanced
        {
            get { return _isAdvanced; }
            set { _isAdvanced = value; ChangedAdvanced(); }
        }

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

        private AdvancedMapValueTypeEnum _valueStyle;
        [DbShell.Driver.Common.Utility.XmlElem]
        public AdvancedMapValueTypeEnum ValueStyle
        {
            get { return _valueStyle; }
            set
            {
                _valueStyle = value;
                NotifyChanged("ValueStyle");
                Layer.ChangedThis();
                StyleItem.ChangedDisplayText();
            }
        }

        [DbShell.Driver.Common.Utility.XmlSubElem]
        public ColumnSetModel KeyColumns { get; private set; }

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


        /// <summary>
        /// Passes the database change on to KeyColumns.
        /// </summary>
        public void ChangedDb()
        {
            KeyColumns.ChangedDb();
        }

        /// <summary>
        /// For the ColumnsKey style this returns null, and GetValueKey supplies the key instead.
        /// </summary>
        public string GetValue(GeoPoint pt)
        {
            if (!IsSet)
                return null;

            if (!IsAdvanced)
                return SelectedValue;

            if (ValueStyle == AdvancedMapValueTypeEnum.ColumnValue)
                return pt.GetValue(SourceColumn).SafeToString();

            return null;
        }


        /// <summary>
        /// Non-null only for advanced ColumnsKey settings, where KeyColumns builds the key from the
        /// point. GetValue and GetValueKey are therefore never both non-null for one setting.
        /// </summary>
        public string GetValueKey(GeoPoint pt)
        {
            if (!IsSet)
                return null;

            if (!IsAdvanced)
                return null;

            if (ValueStyle == AdvancedMapValueTypeEnum.ColumnsKey)
            {
                return KeyColumns.GetValueKey(pt);
            }

            return null;
        }
    }   
}
