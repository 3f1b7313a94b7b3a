/*
 * Turns a list of geo objects into styled output: each object is split into clones that carry
 * style properties, and these go into Result together with generated labels. Run passes each
 * object to ProcessStyledObject. That method first calls PrepareObjectItems to fill three
 * per-object scratch collections, then builds the shape, point markers and labels from them
 * according to the geometry type. Those collections are cleared for every object, so the Process
 * helpers are only valid right after PrepareObjectItems for the same object. StyleCollection is
 * shared across the whole run, so cyclic values stay assigned to the same keys for every object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    public class GeoObjectStyler
    {
        public readonly List<GeoObject> OriginalObjects;
        public readonly MapStyleModel Style;

        public CyclicStyleCollection StyleCollection = new CyclicStyleCollection();
        public StyledMapData Result = new StyledMapData();

        /// <summary>
        /// Per point, the style items that accepted it as part of the shape.
        /// </summary>
        Dictionary<GeoPoint, List<MapStyleItemModel>> ShapeByPointStyleList = new Dictionary<GeoPoint, List<MapStyleItemModel>>();
        /// <summary>
        /// Per point, the style items that accepted it as a vertex.
        /// </summary>
        Dictionary<GeoPoint, List<MapStyleItemModel>> VertexByPointStyleList = new Dictionary<GeoPoint, List<MapStyleItemModel>>();
        /// <summary>
        /// Distinct style items that accepted any point as shape, in first-match order; used for
        /// polygon styling and object labels.
        /// </summary>
        List<MapStyleItemModel> ShapeStyleList = new List<MapStyleItemModel>();

        public GeoObjectStyler(List<GeoObject> originalObjects, MapStyleModel style)
        {
            OriginalObjects = originalObjects;
            Style = style;
        }

        public void Run()
        {
            foreach (var obj in OriginalObjects)
            {
                ProcessStyledObject(obj);
            }
        }

        /// <summary>
        /// Points are tested against Style.Items in order, so every per-point list keeps that
        /// order, and later items override earlier ones when applied. One style can mark a point as
        /// shape, vertex, both or neither.
        /// </summary>
        private void PrepareObjectItems(GeoObject obj)
        {
            ShapeByPointStyleList.Clear();
            VertexByPointStyleList.Clear();
            ShapeStyleList.Clear();
            foreach (var pt in obj.Points)
            {
                foreach (var style in Style.Items)
                {
                    bool isShape, isVertex;
                    style.Accept(obj, pt, out isShape, out isVertex);
                    if (isShape)
                    {
                        if (!ShapeStyleList.Contains(style))
                            ShapeStyleList.Add(style);
                        if (!ShapeByPointStyleList.ContainsKey(pt))
                            ShapeByPointStyleList[pt] = new List<MapStyleItemModel>();
                        ShapeByPointStyleList[pt].Add(style);
                    }
                    if (isVertex)
                    {
                        if (!VertexByPointStyleList.ContainsKey(pt))
                            VertexByPointStyleList[pt] = new List<MapStyleItemModel>();
                        VertexByPointStyleList[pt].Add(style);
                    }
                }
            }
        }

        public void ProcessStyledObject(GeoObject originalObject)
        {
            PrepareObjectItems(originalObject);
            // Points objects draw markers from the shape lists and show points by default.
            // Polygons and linestrings draw markers only where a vertex style matched. Other
            // geometry types produce nothing.
            switch (originalObject.GeoType)
            {
                case GeoObjectType.Polygon:
                    ProcessPolygon(originalObject);
                    ProcessPoints(originalObject, false, VertexByPointStyleList);
                    ProcessObjectLabels(originalObject);
                    ProcessPointLabels(originalObject,VertexByPointStyleList);
                    break;
                case GeoObjectType.Points:
                    ProcessPoints(originalObject, true, ShapeByPointStyleList);
                    ProcessObjectLabels(originalObject);
                    ProcessPointLabels(originalObject,ShapeByPointStyleList);
                    break;
                case GeoObjectType.Linestring:
                    ProcessLinestring(originalObject);
                    ProcessPoints(originalObject, false, VertexByPointStyleList);
                    ProcessObjectLabels(originalObject);
                    ProcessPointLabels(originalObject,VertexByPointStyleList);
                    break;
            }
        }

        /// <summary>
        /// A point's visibility comes from the last matching style with IsVisible set, else from
        /// defaultVisible. Points with no matching style are drawn only when defaultVisible is
        /// true.
        /// </summary>
        private void ProcessPoints(GeoObject originalObject, bool defaultVisible, Dictionary<GeoPoint, List<MapStyleItemModel>> byPointStyleList)
        {
            var createdStyles = new Dictionary<string, GeoObject>();
            foreach (var pt in originalObject.Points)
            {
                var clonedObj = originalObject.CloneForStyling(false);
                clonedObj.GeoType = GeoObjectType.Points;
                if (byPointStyleList.ContainsKey(pt))
                {
                    var styles = byPointStyleList[pt];
                    var visible = defaultVisible;
                    foreach (var style in styles)
                    {
                        if (style.IsVisible.HasValue)
                            visible = style.IsVisible.Value;
                    }
                    if (!visible)
                        continue;
                    foreach (var style in styles)
                    {
                        style.ApplyOn(clonedObj, StyleCollection, pt);
                    }
                }
                else
                {
                    if (!defaultVisible)
                        continue;
                }
                // Points with the same styled key share one output object. For example, two red
                // points and one blue point give two objects. Each group keeps the clone made for
                // its first point, so properties outside the key come from that point.
                var styleKey = clonedObj.Foreground + "|" + clonedObj.Background + "|" + clonedObj.LineWidth + "|" + clonedObj.MarkerSize + "|" + clonedObj.Marker + "|" + clonedObj.Highlight;
                if (!createdStyles.ContainsKey(styleKey))
                {
                    createdStyles[styleKey] = clonedObj;
                    Result.Objects.Add(clonedObj);
                }
                createdStyles[styleKey].Points.Add(pt);
            }
        }

        /// <summary>
        /// A new output linestring starts whenever the styled key changes, so one line can become
        /// several differently styled segments.
        /// </summary>
        private void ProcessLinestring(GeoObject originalObject)
        {
            GeoObject createdObj = null;
            string lastStyleKey = null;
            foreach (var pt in originalObject.Points)
            {
                var clonedObj = originalObject.CloneForStyling(false);
                clonedObj.GeoType = GeoObjectType.Linestring;
                if (ShapeByPointStyleList.ContainsKey(pt))
                {
                    var styles = ShapeByPointStyleList[pt];
                    bool? visible = true;
                    foreach (var style in styles)
                    {
                        if (style.IsVisible.HasValue)
                            visible = style.IsVisible.Value;
                    }
                    // A hidden point is left out, so the visible points on either side of it are
                    // joined directly when their keys match.
                    if (!visible.Value)
                        continue;
                    foreach (var style in styles)
                    {
                        style.ApplyOn(clonedObj, StyleCollection, pt);
                    }
                }

                var styleKey = clonedObj.Foreground + "|" + clonedObj.LineStyle + "|" + clonedObj.LineWidth + "|" + clonedObj.Highlight;
                // Example: A and B are red, C and D are blue. At C the segment A–B is emitted, and
                // the new segment starts with B, then takes C and D, so the line has no gap.
                if (lastStyleKey != styleKey)
                {
                    // Segments with fewer than two points are dropped, but their last point still
                    // starts the next segment, so no part of the line is lost.
                    if (createdObj != null && createdObj.Points.Count >= 2)
                        Result.Objects.Add(createdObj);

                    if (createdObj != null && createdObj.Points.Any())
                        clonedObj.Points.Add(createdObj.Points.Last());

                    createdObj = clonedObj;
                    lastStyleKey = styleKey;
                }
                createdObj.Points.Add(pt);
            }
            if (createdObj != null && createdObj.Points.Count >= 2)
                Result.Objects.Add(createdObj);
        }

        /// <summary>
        /// A polygon stays one object. With no shape style it is added unchanged. Otherwise one
        /// clone receives every shape style, with the first point as context, and is hidden if the
        /// last style setting IsVisible says so.
        /// </summary>
        private void ProcessPolygon(GeoObject originalObject)
        {
            if (ShapeStyleList.Any())
            {
                bool visible = true;
                foreach (var style in ShapeStyleList)
                {
                    if (style.IsVisible.HasValue)
                        visible = style.IsVisible.Value;
                }
                if (visible)
                {
                    var clonedObj = originalObject.CloneForStyling(true);
                    if (originalObject.Points.Any())
                    {
                        foreach (var style in ShapeStyleList)
                        {
                            style.ApplyOn(clonedObj, StyleCollection, originalObject.Points.First());
                        }
                    }
                    Result.Objects.Add(clonedObj);
                }
            }
            else
            {
                Result.Objects.Add(originalObject);
            }
        }

        /// <summary>
        /// Settings are gathered across the styles in order, with later ones overriding earlier
        /// ones, so the column, formats and prefix may come from different styles. Labels are made
        /// only when some style is a text label and some style names a column. The last style that
        /// names a column becomes each text's Origin. An empty PrefixText falls back to
        /// DefaultPrefixText.
        /// </summary>
        void ProcessLabelsCore(List<MapStyleItemModel> style, Func<string, string, string, string, List<GeoText>> getGeoTextFunc)
        {
            bool hasText = false;
            string labelColumnName = null;
            string dateFormat = null;
            string numberFormat = null;
            string textPrefix = null;
            MapStyleItemModel styleForTexts = null;
            foreach (var st in style)
            {
                if (st.IsTextLabel)
                    hasText = true;
                if (!String.IsNullOrEmpty(st.TextColumnName))
                {
                    labelColumnName = st.TextColumnName;
                    styleForTexts = st;
                }
                if (st.IsDateFormat)
                    dateFormat = st.DateFormat;
                if (st.IsNumberFormat)
                    numberFormat = st.NumberFormat;
                if (st.IsPrefixed)
                    textPrefix = String.IsNullOrEmpty(st.PrefixText) ? st.DefaultPrefixText : st.PrefixText;
            }
            if (hasText && labelColumnName != null)
            {
                foreach (var geoText in getGeoTextFunc(labelColumnName, dateFormat, numberFormat, textPrefix))
                {
                    foreach (var st in style)
                    {
                        // Every style in the list is applied to each text, not only the one that
                        // named the column.
                        st.ApplyOn(geoText, StyleCollection, geoText.RelatedPoint);
                    }
                    geoText.Origin = styleForTexts;
                    Result.Texts.Add(geoText);
                }
            }
        }

        /// <summary>
        /// Each point with matching styles gets at most one label, placed at its coordinates. A
        /// null text yields no label.
        /// </summary>
        private void ProcessPointLabels(GeoObject originalObject, Dictionary<GeoPoint, List<MapStyleItemModel>> byPointStyleList)
        {
            foreach (var pt in originalObject.Points)
            {
                if (byPointStyleList.ContainsKey(pt))
                {
                    var styleByPoints = byPointStyleList[pt];
                    ProcessLabelsCore(styleByPoints, (labelColumn, dateFormat, numberFormat, textPrefix) =>
                        {
                            var txt = pt.Text(labelColumn, dateFormat, numberFormat, textPrefix);
                            if (txt != null)
                            {
                                var geotxt = new GeoText()
                                {
                                    Latitude = pt.Latitude,
                                    Longitude = pt.Longitude,
                                    RelatedObject = originalObject,
                                    RelatedPoint = pt,
                                    Text = txt
                                };
                                return new List<GeoText> { geotxt };
                            }
                            else
                                return new List<GeoText>();
                        });

                }
            }
        }


        /// <summary>
        /// Object labels come from CollectTexts on the whole object; objects with no shape style
        /// get none.
        /// </summary>
        private void ProcessObjectLabels(GeoObject originalObject)
        {
            if (ShapeStyleList.Any())
            {
                ProcessLabelsCore(ShapeStyleList, (labelColumn, dateFormat, numberFormat, textPrefix) =>
                {
                    return originalObject.CollectTexts(labelColumn, dateFormat, numberFormat, textPrefix);
                    
                });
            }
        }
    }
}
