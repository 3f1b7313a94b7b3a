/*
 * Writes a standalone HTML page whose OpenLayers script draws geo objects and text labels over
 * OpenStreetMap and Google base layers. The constructor writes the page head, the base map and the
 * click handler at once. SaveObjects then declares the polygon, line, point and text layers and
 * the objectData array. Dispose writes the closing script, which adds the first three layers, sets
 * the view and ends the page. That closing script names variables that only SaveObjects declares,
 * so SaveObjects has to run between construction and Dispose. The Start fields must be set before
 * Dispose, because only the epilog reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    public class OpenLayersWriter : IDisposable
    {
        /// <summary>
        /// Output target supplied by the caller; Dispose writes the epilog to it but does not close
        /// it.
        /// </summary>
        TextWriter _writer;

        /// <summary>
        /// Start view, used only when all three values are set; otherwise the page zooms to the
        /// extent of the drawn data.
        /// </summary>
        public double? StartLatitude;
        public double? StartLongitude;
        public double? StartZoom;

        public OpenLayersWriter(TextWriter writer)
        {
            _writer = writer;
            WriteProlog();
        }

        /// <summary>
        /// Emits the shared script. The click handler it registers reads objectData, which
        /// SaveObjects declares later. It gathers the non-coordinate fields of every point within
        /// 10 screen pixels of the click, drops repeated key=value pairs, HTML-encodes keys and
        /// values and shows them in a popup table. textLabelContext lets a clustered label take its
        /// text, color and size from the first feature of its cluster.
        /// </summary>
        void WriteProlog()
        {
            #region lots-of-ol-script
            _writer.Write(@"
<html>
<head>
  <title>Map</title>
    <script src='http://openlayers.org/api/OpenLayers.js'></script>
    <script src='http://maps.google.com/maps/api/js?v=3&amp;sensor=false'></script>
    </head>
    <body>
      <div style='width:100%; height:100%' id='map'></div>
      <script defer='defer' type='text/javascript'>"
            );
            // TextWriter.Write with arguments formats like String.Format, so the doubled braces
            // come out as the single braces of a script object; attrib is passed as the options of
            // each vector layer.
            _writer.Write("var attrib = {{'attribution': 'Powered by <a href=\"{0}\">{1}</a>'}};\n", "http://www.vendor.example", "SQL Database Studio");
            // The map works in Spherical Mercator while positions are written in WGS 1984 degrees,
            // hence the two projections every transform below converts between.
            _writer.Write(@"var map = new OpenLayers.Map('map', {
          projection: new OpenLayers.Projection('EPSG:900913'),
          displayProjection: new OpenLayers.Projection('EPSG:4326')
        });
        map.addLayer(new OpenLayers.Layer.OSM());
        map.addLayer(new OpenLayers.Layer.Google(
                'Google Physical',
                {type: google.maps.MapTypeId.TERRAIN}
            ));
        map.addLayer(new OpenLayers.Layer.Google(
                 'Google Streets', // the default
                 {numZoomLevels: 20}
             ));
        map.addLayer(new OpenLayers.Layer.Google(
                 'Google Hybrid',
                 {type: google.maps.MapTypeId.HYBRID, numZoomLevels: 20}
             ));
        map.addLayer(new OpenLayers.Layer.Google(
                 'Google Satellite',
                 {type: google.maps.MapTypeId.SATELLITE, numZoomLevels: 22}
             ));

        map.addControl(new OpenLayers.Control.LayerSwitcher());
        
        var fromProjection = new OpenLayers.Projection('EPSG:4326');   // Transform from WGS 1984
        var toProjection   = new OpenLayers.Projection('EPSG:900913'); // to Spherical Mercator Projection

        function htmlEncode(s) {
            return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/'/g, '&#39;').replace(/\x22/g, '&quot;');
        }

        map.events.register('click', map, function (e) {
            var position = map.getLonLatFromViewPortPx(e.xy).transform(toProjection, fromProjection);
            var data = []

			for (objIndex = 0; objIndex < objectData.length; objIndex++)
			{
				var obj = objectData[objIndex];
				for (ptIndex = 0; ptIndex < obj.length; ptIndex++)
				{
					var pt = obj[ptIndex];
					var mapPos = map.getViewPortPxFromLonLat(new OpenLayers.LonLat(pt.lon, pt.lat).transform(fromProjection, toProjection));
					var dx = mapPos.x - e.xy.x;
					var dy = mapPos.y - e.xy.y;
					var distance = Math.sqrt(dx * dx + dy * dy);
					if (distance < 10)
					{
						for (key in pt)
						{
							if (key == 'lat' || key == 'lon') continue;
							data.push([key, pt[key]]);
						}
					}
		        }
	        }
	
	        if (data.length > 0) {
				popupText = '<table style=\'font-size:smaller\'>';
				writtenKeys = {}
				for(var dataIndex = 0;dataIndex < data.length; dataIndex++) {
					var writtenKey = data[dataIndex][0] + '=' + data[dataIndex][1]
					if (writtenKey in writtenKeys) continue;
					writtenKeys[writtenKey] = 1;
					popupText += '<tr><td>' + htmlEncode(data[dataIndex][0]) + '</td><td>' + htmlEncode(data[dataIndex][1]) + '</td></tr>';
				}
				popupText += '</table>';
		        popup = new OpenLayers.Popup.FramedCloud('clickPopup',
								         position.transform(fromProjection, toProjection),
								         new OpenLayers.Size(100,100),
								         popupText,
								         null, true, null);
		        map.addPopup(popup, false);	
	        }
        });
        var textLabelContext = {
	        text: function(feature) {
                if(feature.cluster && feature.cluster.length > 0)
                    return feature.cluster[0].attributes.text;
                return feature.attributes.text;	
            },
	        color: function(feature) {
                if(feature.cluster && feature.cluster.length > 0)
                    return feature.cluster[0].attributes.color;
                return feature.attributes.color;	
            },
	        size: function(feature) {
                if(feature.cluster && feature.cluster.length > 0)
                    return feature.cluster[0].attributes.size;
                return feature.attributes.size;	
            },
        };

");
            #endregion
        }

        void WritePoints(GeoObject obj)
        {
            WritePoints(obj.Points);
        }
        /// <summary>
        /// Declares the script variable points anew on each call and pushes one geometry point per
        /// GeoPoint, so the geometry statements written right after it use only this set. Longitude
        /// goes first, as OpenLayers.LonLat expects, and the invariant culture keeps 14.5 from
        /// being written as 14,5 and breaking the script.
        /// </summary>
        void WritePoints(IEnumerable<GeoPoint> points)
        {
            #region lotsofscript
            _writer.Write("var points=[];\n");
            foreach (var pt in points)
            {
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var position = new OpenLayers.LonLat({0},{1}).transform(fromProjection, toProjection);\n", pt.Longitude, pt.Latitude));
                _writer.Write("points.push(new OpenLayers.Geometry.Point(position.lon, position.lat));\n");
            }
            #endregion
        }

        public void SaveObjects(List<GeoObject> objects, List<GeoText> texts)
        {
            // Each GeoType feeds its own vector layer. Objects of any other type are not drawn,
            // yet still appear in objectData below, which is built from the whole list.
            var polygons = objects.Where(x => x.GeoType == GeoObjectType.Polygon).ToList();
            var lines = objects.Where(x => x.GeoType == GeoObjectType.Linestring).ToList();
            var points = objects.Where(x => x.GeoType == GeoObjectType.Points).ToList();

            #region lotsofscript
            _writer.Write("var polygonsLayer = new OpenLayers.Layer.Vector('Polygons', attrib);\n");
            // Every object reuses the script names points, style and feature, which are consumed
            // at once by the statements that follow. These three layers are only created here; the
            // epilog adds them to the map.
            foreach (var obj in polygons)
            {
                WritePoints(obj);
                // Doubled braces become literal braces under String.Format; fill opacity is fixed
                // at 0.4 while stroke color, width and fill come from the object.
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var style = {{ strokeColor: '{0}', strokeWidth: {1}, fillColor: '{2}', fillOpacity: 0.4 }};\n", obj.RealForegroundRgb,
                                                            obj.LineWidth, obj.RealBackgroundRgb));
                _writer.Write("var ring = new OpenLayers.Geometry.LinearRing(points);\n");
                _writer.Write("var polygon = new OpenLayers.Geometry.Polygon([ring]);\n");
                _writer.Write("var feature = new OpenLayers.Feature.Vector(polygon, {}, style);\n");
                _writer.Write("polygonsLayer.addFeatures([feature]);\n");
            }
            _writer.Write("var linesLayer = new OpenLayers.Layer.Vector('Lines', attrib);\n");
            foreach (var obj in lines)
            {
                WritePoints(obj);
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var style = {{ strokeColor: '{0}', strokeWidth: {1} }};\n", obj.RealForegroundRgb,
                                                            obj.LineWidth));
                _writer.Write("var line = new OpenLayers.Geometry.LineString(points);\n");
                _writer.Write("var feature = new OpenLayers.Feature.Vector(line, {}, style);\n");
                _writer.Write("linesLayer.addFeatures([feature]);\n");
            }
            _writer.Write("var pointsLayer = new OpenLayers.Layer.Vector('Point markers', attrib);\n");
            foreach (var obj in points)
            {
                WritePoints(obj);
                // All points of one object form a single MultiPoint feature drawn as square
                // markers whose radius is MarkerSize.
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var style = {{ graphicName: 'square', strokeColor: '{0}', fillColor: '{1}', pointRadius: {2}, strokeWidth: 1 }};\n", obj.RealForegroundRgb,
                                                            obj.RealBackgroundRgb, obj.MarkerSize));
                _writer.Write("var line = new OpenLayers.Geometry.MultiPoint(points);\n");
                _writer.Write("var feature = new OpenLayers.Feature.Vector(line, {}, style);\n");
                _writer.Write("pointsLayer.addFeatures([feature]);\n");
            }

            _writer.Write("var textLabelsStrategies = [];\n");
            // Clustering is turned on only when some text has a positive ClusterDistance. It then
            // uses one strategy for the whole layer, with the largest distance truncated to an
            // int: distances 12.7 and 5 give 12.
            if (texts.Any(x=>x.ClusterDistance > 0))
            {
                _writer.Write("var textLabelsStrategy = new OpenLayers.Strategy.Cluster();\n");
                _writer.Write("textLabelsStrategy.distance = {0};\n", (int)texts.Max(x=>x.ClusterDistance));
                _writer.Write("textLabelsStrategies.push(textLabelsStrategy);\n");
            }
            // The ${...} placeholders are resolved through textLabelContext from the prolog, so a
            // cluster shows its first member's text, color and size.
            _writer.Write("var textLabelStyleSource = {label: '${text}', fontColor: '${color}', fontSize: '${size}', labelAlign: 'bl', fontWeight: 'bold' };\n");
            _writer.Write("var textLabelsStyle = new OpenLayers.Style(textLabelStyleSource, { context: textLabelContext});\n");
            _writer.Write("var textLabelsLayer = new OpenLayers.Layer.Vector('Text labels', {strategies: textLabelsStrategies, styleMap: new OpenLayers.StyleMap(textLabelsStyle)} );\n");
            // Unlike the three layers above, the text layer is added to the map here rather than
            // in the epilog.
            _writer.Write("map.addLayer(textLabelsLayer);\n");

            _writer.Write("var textLabelsFeatures = [];\n");
            foreach (var obj in texts)
            {
                // Each label becomes a one-point MultiPoint at the text's position.
                WritePoints(new GeoPoint[] { new GeoPoint(obj.Latitude, obj.Longitude) });
                _writer.Write("var line = new OpenLayers.Geometry.MultiPoint(points);\n");
                // Text sits inside single quotes in the script, so it is escaped; a null text
                // becomes an empty label.
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var feature = new OpenLayers.Feature.Vector(line, {{text:'{0}',color:'{1}',size:'{2}'}});\n",
                    EscapeJsString(obj.Text ?? ""), obj.RealFontRgb, obj.FontSize));
                _writer.Write("textLabelsFeatures.push(feature);\n");
            }

            _writer.Write("textLabelsLayer.addFeatures(textLabelsFeatures);\n");

            // objectData holds one inner array per object, in list order, for the click handler;
            // commaWritten places commas only between entries.
            _writer.Write("var objectData = [\n");
            bool commaWritten = false;
            foreach (var obj in objects)
            {
                if (commaWritten)
                    _writer.Write(",");
                WritePointData(obj);
                commaWritten = true;
            }
            _writer.Write("];\n");
            #endregion
        }

        /// <summary>
        /// Escapes a value for a single-quoted script literal inside an HTML script element.
        /// Backslashes are doubled first so the ones added by later replacements stay single: a'b
        /// becomes a\'b, not a\\'b. The &lt; becomes \x3c so a value such as &lt;/script&gt; cannot
        /// end the script block. U+2028 and U+2029 become escape sequences, as CR and LF do,
        /// because raw they would end the literal.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\r", @"\r").Replace("\n", @"\n")
                .Replace("<", @"\x3c").Replace("\u2028", @"\u2028").Replace("\u2029", @"\u2029");
        }

        /// <summary>
        /// Writes one object's points as object literals with lat, lon and one quoted property per
        /// InfoData entry, skipping empty or whitespace-only values; a null name becomes ''.
        /// Example: lat 50.1, lon 14.4 and City=Oslo give {lat:50.1,lon:14.4,'City':'Oslo'}.
        /// </summary>
        private void WritePointData(GeoObject obj)
        {
            #region lots-of-script
            _writer.Write("[");
            bool commaWritten = false;
            foreach (var pt in obj.Points)
            {
                if (commaWritten)
                    _writer.Write(",");

                _writer.Write("{");
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "lat:{0},lon:{1}", pt.Latitude, pt.Longitude));
                foreach (var info in pt.InfoData)
                {
                    if (!String.IsNullOrWhiteSpace(info.Value))
                        _writer.Write(String.Format("," + "'{0}':'{1}'", EscapeJsString(info.Name ?? ""), EscapeJsString(info.Value)));
                }
                _writer.Write("}\n");
                commaWritten = true;
            }
            _writer.Write("]\n");
            #endregion
        }

        /// <summary>
        /// Disposing finishes the page, so a using block around the writer ensures the epilog is
        /// written once SaveObjects is done.
        /// </summary>
        public void Dispose()
        {
            WriteEpilog();
        }

        void WriteEpilog()
        {
            #region lots-of-script
            _writer.Write("map.addLayer(polygonsLayer);\n");
            _writer.Write("map.addLayer(linesLayer);\n");
            _writer.Write("map.addLayer(pointsLayer);\n");
            if (StartLatitude != null && StartLongitude != null && StartZoom != null)
            {
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "var position = new OpenLayers.LonLat({0}, {1}).transform(fromProjection, toProjection);\n", StartLongitude, StartLatitude));
                _writer.Write(String.Format(CultureInfo.InvariantCulture, "map.setCenter(position, {0});", StartZoom));
            }
            else
            {
                // Falls back to an empty Bounds when the polygon layer yields no extent, then
                // widens it with the line and point extents before zooming.
                _writer.Write(@"
                var newBound = polygonsLayer.getDataExtent() || new OpenLayers.Bounds();
                newBound.extend(linesLayer.getDataExtent());
                newBound.extend(pointsLayer.getDataExtent());
                map.zoomToExtent(newBound);");
            }
            _writer.Write(@"
            </script>
                </body>
                </html> 
                ");
            #endregion
        }
    }
}
