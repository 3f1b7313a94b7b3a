/*
 * Exercises the map layer in three ways: GeoObjectBuilder building a model of geo objects from
 * consecutive result sets, GeometryParser turning WKT text into objects or rejecting it, and
 * GeoPoint distances. Input rows are built in memory as DataTables in a DataSet. DataReaderAdapter
 * wraps them, so the builder reads each table as the next result set of one reader.
 */
using System;
using System.Data;
using System.Linq;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.Maps;
using Xunit;

namespace TeldaVan.Tests
{
    public class MapTests
    {
        [Fact]
        public void GeoReaderBuildsShapesFromRowsAndWkt()
        {
            // J30: map data read from a query result, as the map widget loads it
            var settings = new DataTable();
            settings.Columns.Add("SetForeground");
            settings.Rows.Add("Red");
            var rows = new DataTable();
            rows.Columns.Add("Object");
            rows.Columns.Add("Type");
            rows.Columns.Add("Latitude", typeof(double));
            rows.Columns.Add("Longitude", typeof(double));
            rows.Columns.Add("Geography");
            rows.Columns.Add("Name");
            // Both "r1" rows share Object and Type, so they become one linestring with two points
            // in row order, latitudes 50 then 49. The third row has no coordinates but a WKT
            // polygon, so its points come from the text. Its Type says Points, yet the object is
            // expected as a Polygon. "15 51" is read as longitude 15, latitude 51. Extra columns
            // such as Name stay readable on each point through GetValue.
            rows.Rows.Add("r1", "Linestring", 50.0, 14.0, null, "a");
            rows.Rows.Add("r1", "Linestring", 49.0, 16.0, null, "b");
            rows.Rows.Add("p", "Points", null, null, "POLYGON((14 50, 15 51, 16 50, 14 50))", "area");
            var ds = new DataSet();
            ds.Tables.Add(settings);
            ds.Tables.Add(rows);

            var model = GeoObjectBuilder.CreateModel(new DataReaderAdapter(ds.CreateDataReader(), false));

            var line = model.Objects.Single(x => x.GeoType == GeoObjectType.Linestring);
            Assert.Equal("Red", line.Foreground);
            Assert.Equal(new[] { 50.0, 49.0 }, line.Points.Select(p => p.Latitude));
            Assert.Equal("b", line.Points[1].GetValue("Name"));
            var polygon = model.Objects.Single(x => x.GeoType == GeoObjectType.Polygon);
            Assert.Equal(4, polygon.Points.Count);
            Assert.Equal(51.0, polygon.Points[1].Latitude);
            Assert.Equal(15.0, polygon.Points[1].Longitude);
            Assert.Equal("area", polygon.Points[0].GetValue("Name"));
        }

        // A NULL Type or Marker takes the default instead of failing the whole map
        [Fact]
        public void NullTypeOrMarkerTakesTheDefault()
        {
            var rows = new DataTable();
            rows.Columns.Add("Type");
            rows.Columns.Add("Marker");
            rows.Columns.Add("Latitude", typeof(double));
            rows.Columns.Add("Longitude", typeof(double));
            // Type and Marker are both DBNull here; the expected defaults are a Points object with
            // a Square marker.
            rows.Rows.Add(null, null, 50.0, 14.0);
            var ds = new DataSet();
            ds.Tables.Add(rows);

            var model = GeoObjectBuilder.CreateModel(new DataReaderAdapter(ds.CreateDataReader(), false));

            var points = model.Objects.Single();
            Assert.Equal(GeoObjectType.Points, points.GeoType);
            Assert.Equal(MarkerType.Square, points.Marker);
        }

        [Theory]
        [InlineData("POLYGON((1 2, 3 4, 5 6, 1 2), (7 8, 9 10, 7 8))", 2, 2.0)]
        [InlineData("MULTIPOINT((1 2), (3 4))", 2, 2.0)]
        [InlineData("GEOMETRYCOLLECTION(POINT(-1.5 2.5), LINESTRING(3 4, 5 6))", 2, 2.5)]
        [InlineData("GEOMETRYCOLLECTION(GEOMETRYCOLLECTION(POINT(1 2)), POINT(3 4))", 2, 2.0)]
        [InlineData("POINT Z (1 2 3)", 1, 2.0)]
        [InlineData("point empty", 0, 0.0)]
        public void WktIsParsedIntoObjects(string wkt, int count, double firstLatitude)
        {
            // Worked counts: a polygon with a hole gives one object per ring, so 2. Nested
            // collections are flattened to 2 objects. The latitude is the second coordinate, so
            // POINT(-1.5 2.5) gives 2.5. A Z value is ignored. Lower-case "point empty" gives no
            // objects.
            var objs = GeometryParser.ParseGeometry(wkt);
            Assert.Equal(count, objs.Count);
            if (count > 0)
                Assert.Equal(firstLatitude, objs[0].Points[0].Latitude);
        }

        [Theory]
        [InlineData("POINT(1")]
        [InlineData("POINT()")]
        [InlineData("")]
        [InlineData("POLYGON((1 2, 3 4)")]
        [InlineData("LINESTRING(1 2; 3 4)")]
        public void BadWktIsRejected(string wkt)
        {
            // For the same malformed text, the Try variant returns null while ParseGeometry throws
            // a plain Exception whose message starts with "Parse error".
            Assert.Null(GeometryParser.TryParseGeometry(wkt));
            var ex = Assert.Throws<Exception>(() => GeometryParser.ParseGeometry(wkt));
            Assert.StartsWith("Parse error", ex.Message);
        }

        [Fact]
        public void DistanceIsGreatCircleMetres()
        {
            // A one-degree step from the origin is expected to measure 111189.6 metres, to one
            // decimal place. Identical coordinates through the static four-argument overload must
            // give exactly zero.
            Assert.Equal(111189.6, new GeoPoint(0, 0).GetDistance(new GeoPoint(1, 0)), 1);
            Assert.Equal(0.0, GeoPoint.GetDistance(49.1951, 16.6068, 49.1951, 16.6068));
        }
    }
}
