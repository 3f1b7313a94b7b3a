/*
 * Holds one color setting of a grid map layer and resolves it for each data row. In simple mode,
 * GetValue returns the fixed ColorValue and GetColorKey returns null. In advanced mode, ValueStyle
 * decides between two sources: the value of a source column (returned by GetValue) or a key built
 * from KeyColumns (returned by GetColorKey). Every setter reports the change to the layer through
 * ChangedThis. ChangedDb must run when the data source changes, so that cached column positions
 * are looked up again.
 */
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.Maps
{
    public enum GridValueStyle
    {
        Key,
        ColumnValue
    }

    public class GridMapColorModel : ViewModelBase
    {
        string _colorValue;
        bool _isAdvanced;
        GridValueStyle _valueStyle;
        string _sourceColumn;

        public GridMapLayer Layer { get; private set; }

        public GridMapColorModel(GridMapLayer layer, string title, string defaultColor)
        {
            _colorValue = defaultColor;
            Title = title;
            Layer = layer;
            KeyColumns = new ColumnSetModel(Layer);
        }

        public string Title { get; private set; }

        [XmlElem]
        public string ColorValue
        {
            get { return _colorValue; }
            set { _colorValue = value; NotifyChanged("ColorValue"); Layer.ChangedThis(); }
        }

        [XmlElem]
        public bool IsAdvanced
        {
            get { return _isAdvanced; }
            set { _isAdvanced = value; NotifyChanged("IsAdvanced"); Layer.ChangedThis(); }
        }

        [XmlElem]
        public GridValueStyle ValueStyle
        {
            get { return _valueStyle; }
            set { _valueStyle = value; NotifyChanged("ValueStyle"); Layer.ChangedThis(); }
        }

        [XmlSubElem]
        public ColumnSetModel KeyColumns { get; private set; }

        [XmlElem]
        public string SourceColumn
        {
            get { return _sourceColumn; }
            // Clearing the cached ordinal makes the next row look up the new column.
            set { _sourceColumn = value; _sourceColumnIndex = null; NotifyChanged("SourceColumn"); Layer.ChangedThis(); }
        }

		#region I/O

		public void ChangedDb()
		{
			KeyColumns.ChangedDb();
			_sourceColumnIndex = null;
		}

        #endregion

        #region Color generation

		/// <summary>
		/// The column ordinal is cached after the first row and reset by ChangedDb or a new SourceColumn, so all
		/// rows must share one column layout.
		/// </summary>
		int? _sourceColumnIndex;

		public string GetValue(ArrayDataRecord row)
		{
            if (!IsAdvanced)
                return ColorValue;

			// In Key style, GetValue returns null, and the color comes from GetColorKey instead.
			if (ValueStyle == GridValueStyle.ColumnValue)
			{
				WantColumnValueIndex(row);
				if (!_sourceColumnIndex.HasValue || _sourceColumnIndex < 0)
					return null; // column not defined, use default

                // For example, a cell holding 12 at the cached ordinal gives the string "12".
                return row.GetValue(_sourceColumnIndex.Value).SafeToString();
			}
			else
				return null;
		}

		private void WantColumnValueIndex(ArrayDataRecord row)
		{
			if (!_sourceColumnIndex.HasValue)
			{
                // A missing SourceColumn is cached as -1, so the check runs once instead of on
                // every row, and GetValue then returns null.
                if (SourceColumn == null)
                    _sourceColumnIndex = -1;
                else
				    _sourceColumnIndex = row.GetOrdinal(SourceColumn);
			}
		}

		/// <summary>
		/// Returns a key only in advanced mode with Key style; in simple mode and in ColumnValue
		/// style it returns null.
		/// </summary>
		public string GetColorKey(ArrayDataRecord row)
		{
            if (!IsAdvanced)
                return null;

            if (ValueStyle == GridValueStyle.Key)
				return KeyColumns.GetValueKey(row);
			else
				return null;
		}

		#endregion
    }
}
