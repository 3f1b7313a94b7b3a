/*
 * Holds one style rule of a map layer: which geometry kinds it matches, the visual values it
 * applies, and the data conditions that gate it. Accept decides, for one shape and data point,
 * whether the rule covers the shape and its vertices. The two ApplyOn overloads then copy the
 * rule's colors, sizes, line style, marker and label settings onto a GeoObject or GeoText. Each
 * hand-written property setter raises its own change notification and then calls
 * Layer.ChangedThis, so the layer must be assigned before any setter runs. SaveToXml and
 * LoadFromXml persist the marked properties through XmlTool, plus one Condition child per
 * condition.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    public class MapStyleItemModel : ViewModelBase, IExplicitXmlPersistent
    {
        /// <summary>
        /// Both format commands write their parameter's ToString() into the matching format
        /// property, so a bound control can pass a preset format string.
        /// </summary>
        public ICommand SetDateFormatCommand { get; private set; }
        public ICommand SetNumberFormatCommand { get; private set; }

        [XmlSubElem]
        public MapColorModel ForegroundColor { get; private set; }

        [XmlSubElem]
        public MapColorModel BackgroundColor { get; private set; }

        [XmlSubElem]
        public MapIntValueModel LineWidth { get; private set; }

        [XmlSubElem]
        public MapIntValueModel MarkerSize { get; private set; }

        [XmlSubElem]
        public MapEnumValueModel LineStyle { get; private set; }

        [XmlSubElem]
        public MapEnumValueModel Marker { get; private set; }

        [XmlSubElem]
        public MapColorModel FontColor { get; private set; }

        [XmlSubElem]
        public MapColorModel TextBackgroundColor { get; private set; }

        /// <summary>
        /// Accept combines these conditions: a point passes only if every condition accepts it, so
        /// an empty collection imposes no restriction.
        /// </summary>
        public ObservableCollection<MapStyleCondition> Conditions { get; set; } = new ObservableCollection<MapStyleCondition>();

        public ICommand AddConditionCommand { get; private set; }
        /// <summary>
        /// Assigned at the end of the constructor; every hand-written setter below dereferences it.
        /// </summary>
        public MapLayer Layer { get; private set; }

        private bool _isPoint;
        private bool _isLine;
        private bool _isPolygon;
        private bool _isLineVertex;
        private bool _isPolygonVertex;
        private bool _isTextLabel;
       
        [XmlElem]
        public bool IsPoint
        {
            get { return _isPoint; }
            set
            {
                _isPoint = value;
                NotifyChanged("IsPoint");
                Layer.ChangedThis();
            }
        }

        [XmlElem]
        public bool IsLine
        {
            get { return _isLine; }
            set
            {
                _isLine = value;
                NotifyChanged("IsLine");
                Layer.ChangedThis();
            }
        }

        [XmlElem]
        public bool IsPolygon
        {
            get { return _isPolygon; }
            set
            {
                _isPolygon = value;
                NotifyChanged("IsPolygon");
                Layer.ChangedThis();
            }
        }

        [XmlElem]
        public bool IsLineVertex
        {
            get { return _isLineVertex; }
            set
            {
                _isLineVertex = value;
                NotifyChanged("IsLineVertex");
                Layer.ChangedThis();
            }
        }

        [XmlElem]
        public bool IsPolygonVertex
        {
            get { return _isPolygonVertex; }
            set
            {
                _isPolygonVertex = value;
                NotifyChanged("IsPolygonVertex");
                Layer.ChangedThis();
            }
        }

        [XmlElem]
        public bool IsTextLabel
        {
            get { return _isTextLabel; }
            set
            {
                _isTextLabel = value;
                NotifyChanged("IsTextLabel");
                Layer.ChangedThis();
            }
        }

        /// <summary>
        /// Three states: true shows, false hides, and null is reported as "Keep original state" by
        /// VisibilityMessage.
        /// </summary>
        private bool? _isVisible;
        [XmlElem]
        public bool? IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                NotifyChanged("IsVisible");
                // VisibilityMessage is computed from IsVisible, so it has to be announced again
                // here or bound views keep the old text.
                NotifyChanged("VisibilityMessage");
                Layer.ChangedThis();

            }
        }

        private string _textColumnName;
        [XmlElem]
        public string TextColumnName
        {
            get { return _textColumnName; }
            set
            {
                _textColumnName = value;
                NotifyChanged("TextColumnName");
                Layer.ChangedThis();
                // DefaultPrefixText derives from the column name; for example "Population" gives
                // "Population:", and a null name gives ":".
                NotifyChanged("DefaultPrefixText");
            }
        }

        public string DefaultPrefixText => TextColumnName + ":";

        private bool _isDateFormat;
        [XmlElem]
        public bool IsDateFormat
        {
            get { return _isDateFormat; }
            set
            {
                _isDateFormat = value;
                NotifyChanged("IsDateFormat");
                Layer.ChangedThis();
            }
        }

        private string _dateFormat = "yyyy-MM-dd HH:mm:ss";
        [XmlElem]
        public string DateFormat
        {
            get { return _dateFormat; }
            set
            {
                _dateFormat = value;
                NotifyChanged("DateFormat");
                Layer.ChangedThis();
            }
        }

        private bool _isNumberFormat;
        [XmlElem]
        public bool IsNumberFormat
        {
            get { return _isNumberFormat; }
            set
            {
                _isNumberFormat = value;
                NotifyChanged("IsNumberFormat");
                Layer.ChangedThis();
            }
        }

        private string _numberFormat = "0.00";
        [XmlElem]
        public string NumberFormat
        {
            get { return _numberFormat; }
            set
            {
                _numberFormat = value;
                NotifyChanged("NumberFormat");
                Layer.ChangedThis();
            }
        }

        /// <summary>
        /// On by default; ApplyOn copies DensityPixels, 75 unless changed, into the label's
        /// ClusterDistance only while this is true.
        /// </summary>
        bool _isLimitedDensity = true;
        [XmlElem]
        public bool IsLimitedDensity
        {
            get { return _isLimitedDensity; }
            set
            {
                _isLimitedDensity = value;
                NotifyChanged("IsLimitedDensity");
                Layer.ChangedThis();
            }
        }

        int _densityPixels = 75;
        [XmlElem]
        public int DensityPixels
        {
            get { return _densityPixels; }
            set
            {
                _densityPixels = value;
                NotifyChanged("DensityPixels");
                Layer.ChangedThis();
            }
        }

        private bool _isPrefixed;

        [XmlElem]
        public bool IsPrefixed
        {
            get { return _isPrefixed; }
            set
            {
                _isPrefixed = value;
                NotifyChanged("IsPrefixed");
                Layer.ChangedThis();
            }
        }

        private string _prefixText;
        [XmlElem]
        public string PrefixText
        {
            get { return _prefixText; }
            set
            {
                _prefixText = value;
                NotifyChanged("PrefixText");
                Layer.ChangedThis();
            }
        }

        private bool _selectOneValue;
        [XmlElem]
        public bool SelectOneValue
        {
            get { return _selectOneValue; }
            set
            {
                _selectOneValue = value;
                NotifyChanged("SelectOneValue");
                Layer.ChangedThis();
            }
        }

        [XmlSubElem]
        public MapIntValueModel FontSize { get; private set; }

        /// <summary>
        /// Copies this rule's shape styling onto obj, resolving each value either from a literal or
        /// from a key looked up in the cyclic style collection for this data point.
        /// </summary>
        public void ApplyOn(GeoObject obj, CyclicStyleCollection styleCollection, GeoPoint dataPoint)
        {
            string fgValue = ForegroundColor.GetValue(dataPoint);
            string fgKey = ForegroundColor.GetValueKey(dataPoint);

            // A key is resolved through the style collection first, and a literal value, if
            // present, then overwrites it, so the literal wins; with both null the object keeps
            // its current foreground.
            if (fgKey != null)
                obj.Foreground = styleCollection.Foreground.GetValue(fgKey);
            if (fgValue != null)
                obj.Foreground = fgValue;

            string bgValue = BackgroundColor.GetValue(dataPoint);
            string bgKey = BackgroundColor.GetValueKey(dataPoint);

            if (bgKey != null)
                obj.Background = styleCollection.Background.GetValue(bgKey);
            if (bgValue != null)
                obj.Background = bgValue;

            string wiValue = LineWidth.GetValue(dataPoint);
            // An unparsable width such as "abc" falls back to the object's current width rather
            // than clearing it.
            if (wiValue != null)
                obj.LineWidth = wiValue.ParseNullableInt() ?? obj.LineWidth;


            string msValue = MarkerSize.GetValue(dataPoint);
            if (msValue != null)
                obj.MarkerSize = msValue.ParseNullableInt() ?? obj.MarkerSize;

            string lsValue = LineStyle.GetValue(dataPoint);
            string lsKey = LineStyle.GetValueKey(dataPoint);
            // Line style applies the other way round: the literal goes first, and a key, when
            // present, replaces it.
            if (lsValue != null)
                obj.LineStyle = lsValue;
            if (lsKey != null)
                obj.LineStyle = styleCollection.LineStyles.GetValue(lsKey);

            string mkValue = Marker.GetValue(dataPoint);
            string mkkey = Marker.GetValueKey(dataPoint);
            // A marker key, when present, takes precedence over the literal value; the resulting
            // name must parse as a MarkerType or the marker is left unchanged.
            string realMkValue = mkkey != null ? styleCollection.MarkerTypes.GetValue(mkkey) : mkValue;

            MarkerType mk;
            if (realMkValue != null && Enum.TryParse(realMkValue, out mk))
                obj.Marker = mk;
        }

        /// <summary>
        /// Label counterpart of the shape overload, using the font and text background colors, the
        /// density limit, the one-value flag and the font size.
        /// </summary>
        public void ApplyOn(GeoText text, CyclicStyleCollection styleCollection, GeoPoint dataPoint)
        {
            string fgValue = FontColor.GetValue(dataPoint);
            string fgKey = FontColor.GetValueKey(dataPoint);

            if (fgKey != null)
                text.FontColor = styleCollection.Foreground.GetValue(fgKey);
            if (fgValue != null)
                text.FontColor = fgValue;

            string bgValue = TextBackgroundColor.GetValue(dataPoint);
            string bgKey = TextBackgroundColor.GetValueKey(dataPoint);

            if (bgKey != null)
                text.BackgroundColor = styleCollection.Background.GetValue(bgKey);
            if (bgValue != null)
                text.BackgroundColor = bgValue;


            // Turning density limiting off does not reset ClusterDistance; the label keeps
            // whatever value it already had.
            if (IsLimitedDensity)
                text.ClusterDistance = DensityPixels;


            // This only switches the flag on; a false setting leaves the text's flag untouched.
            if (SelectOneValue)
                text.SelectOneValue = true;

            string msValue = FontSize.GetValue(dataPoint);
            if (msValue != null)
                text.FontSize = msValue.ParseNullableInt() ?? text.FontSize;
        }

        public string VisibilityMessage
        {
            get
            {
                if (IsVisible == true)
                    return "Visible";
                if (IsVisible == false)
                    return "Hidden";
                return "Keep original state";
            }
        }

        /// <summary>
        /// Each visual sub-model gets a caption and a default: lines start at width 1 and style
        /// solid, markers at Square with size 5, and the marker choice list holds every MarkerType
        /// name.
        /// </summary>
        public MapStyleItemModel(MapLayer layer)
        {
            ForegroundColor = new MapColorModel(layer, this, "Foreground:", "Black");
            BackgroundColor = new MapColorModel(layer, this, "Background:", "Blue");
            MarkerSize = new MapIntValueModel(layer, this, "Marker size:", 5);
            LineWidth = new MapIntValueModel(layer, this, "Line width:", 1);
            LineStyle = new MapEnumValueModel(layer, this, "Line style:", "solid",
                new[] { "solid", "dash", "dot", "dashdot" });
            Marker = new MapEnumValueModel(layer, this, "Marker:", MarkerType.Square.ToString(), 
                Enum.GetValues(typeof(MarkerType)).Cast<MarkerType>().Select(x => x.ToString()));
            FontColor = new MapColorModel(layer, this, "Font color:", "Black");
            TextBackgroundColor = new MapColorModel(layer, this, "Background:", "Transparent");
            FontSize = new MapIntValueModel(layer, this, "Font size:", 10);

            // The command lambdas only run later, by which time Layer has been assigned.
            AddConditionCommand = new RelayCommand(x => AddCondition());

            SetDateFormatCommand=new RelayCommand(p => DateFormat=p.ToString());
            SetNumberFormatCommand = new RelayCommand(p => NumberFormat = p.ToString());

            // Assigned last. Because the setters dereference Layer, no setter may be called from
            // the constructor above this line.
            Layer = layer;
        }

        void AddCondition()
        {
            // A new condition gets the same layer and this item as owner, just like the conditions
            // created in LoadFromXml.
            Conditions.Add(new MapStyleCondition(Layer, this));
        }

        /// <summary>
        /// Only the two fill colors are told that the data source changed; the other sub-models are
        /// not refreshed here.
        /// </summary>
        internal void ChangedDb()
        {
            BackgroundColor.ChangedDb();
            ForegroundColor.ChangedDb();
        }

        /// <summary>
        /// DisplayText is computed, so views see a new summary only when this is called.
        /// </summary>
        public void ChangedDisplayText()
        {
            NotifyChanged("DisplayText");
        }

        /// <summary>
        /// Builds a list of short tags. For example, IsVisible true, a set foreground and a
        /// condition on column "Type" give the parts Show, FG and Type?, which are passed to
        /// CreateDelimitedText with a comma. Conditions with an empty column name are skipped, and
        /// an empty list gives "No style set".
        /// </summary>
        public string DisplayText
        {
            get
            {
                var msg = new List<string>();
                if (IsVisible == true)
                    msg.Add("Show");
                if (IsVisible == false)
                    msg.Add("Hide");
                if (ForegroundColor.IsSet)
                    msg.Add("FG");
                if (BackgroundColor.IsSet)
                    msg.Add("BG");
                if (LineWidth.IsSet)
                    msg.Add("LineWi");
                if (MarkerSize.IsSet)
                    msg.Add("MSize");
                if (Marker.IsSet)
                    msg.Add("Marker");
                if (LineStyle.IsSet)
                    msg.Add("Line");
                if (IsTextLabel && !string.IsNullOrEmpty(TextColumnName))
                    msg.Add("Label:" + TextColumnName);
                foreach (var c in Conditions)
                    if (!string.IsNullOrEmpty(c.ColumnName))
                        msg.Add(c.ColumnName + "?");
                return msg.Any() ? EnumerableExtension.CreateDelimitedText(msg, ",") : "No style set";
            }
        }

        public void Accept(GeoObject obj, GeoPoint pt, out bool acceptShape, out bool acceptVertex)
        {
            // Any geometry type not listed below keeps both outputs false.
            acceptShape = acceptVertex = false;

            switch (obj.GeoType)
            {
                case GeoObjectType.Points:
                    acceptShape = IsPoint;
                    // Points have no separate vertices, so the vertex flag stays off.
                    acceptVertex = false;
                    break;
                case GeoObjectType.Polygon:
                    acceptShape = IsPolygon;
                    acceptVertex = IsPolygonVertex;
                    break;
                case GeoObjectType.Linestring:
                    acceptShape = IsLine;
                    acceptVertex = IsLineVertex;
                    break;
            }

            // Skips evaluating conditions when the geometry type already rejects both the shape
            // and its vertices.
            if (!acceptShape && !acceptVertex)
                return;

            foreach (var c in Conditions)
            {
                // The first failing condition rejects the shape and its vertices together; with
                // conditions A and B, B is not evaluated if A fails.
                if (!c.Accept(pt))
                {
                    acceptShape = acceptVertex = false;
                    return;
                }
            }
        }

        public void SaveToXml(XmlElement xml)
        {
            // Properties are written first, then each condition follows as its own Condition
            // child, in collection order.
            XmlTool.SavePropertiesCore(this, xml);
            foreach (var cond in Conditions)
                cond.SaveProperties(xml.AddChild("Condition"));
        }

        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadPropertiesCore(this, xml);
            // Loaded conditions are appended to whatever Conditions already holds; the collection
            // is not cleared first.
            foreach (XmlElement condXml in xml.SelectNodes("Condition"))
            {
                var cond = new MapStyleCondition(Layer, this);
                XmlTool.LoadProperties(cond, condXml);
                Conditions.Add(cond);
            }
        }
    }
}
