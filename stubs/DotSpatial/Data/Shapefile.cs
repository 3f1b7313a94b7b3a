// Stand-in for DotSpatial.Data's Shapefile: reads a whole .shp/.dbf (through NetTopologySuite.IO.Esri.Shapefile) into one vertex array with shape and part ranges.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DotSpatial.Projections;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace DotSpatial.Data
{
	public class Shapefile
	{
		List<double> _vertex = new List<double>();

		Shapefile()
		{
			Header = new ShapefileHeader();
			ShapeIndices = new List<ShapeRange>();
			DataTable = new DataTable();
		}

		public ShapefileHeader Header { get; private set; }

		/// <summary>
		/// One range per record of the file, in file order.
		/// </summary>
		public List<ShapeRange> ShapeIndices { get; private set; }

		/// <summary>
		/// X and Y of every vertex, interleaved: x0, y0, x1, y1, ...
		/// </summary>
		public double[] Vertex { get; private set; }

		/// <summary>
		/// The attributes from the .dbf file, one row per record.
		/// </summary>
		public DataTable DataTable { get; private set; }

		/// <summary>
		/// The coordinate system from the .prj file; null when the file has none or it can't be read.
		/// </summary>
		public ProjectionInfo Projection { get; private set; }

		public static Shapefile OpenFile(string fileName)
		{
			var res = new Shapefile();
			res.Header.ShapeType = (ShapeType)(int)EsriShapefile.GetShapeType(fileName);
			// Rings a file orients wrongly are mended rather than failing the whole file, so every record keeps its row.
			var options = new ShapefileReaderOptions { GeometryBuilderMode = GeometryBuilderMode.QuickFixInvalidShapes };
			using (var reader = EsriShapefile.OpenRead(fileName, options))
			{
				if (!String.IsNullOrWhiteSpace(reader.Projection))
					res.Projection = ProjectionInfo.FromEsriString(reader.Projection);
				foreach (var field in reader.Fields)
				{
					var type = field.FieldType == NetTopologySuite.IO.Esri.Dbf.DbfType.Character ? typeof(string) : typeof(object);
					res.DataTable.Columns.Add(field.Name, type);
				}
				while (reader.Read(out var deleted, out Feature feature))
				{
					if (deleted)
						continue;
					res.AddShape(feature.Geometry);
					var row = res.DataTable.NewRow();
					foreach (DataColumn col in res.DataTable.Columns)
						row[col] = feature.Attributes[col.ColumnName] ?? DBNull.Value;
					res.DataTable.Rows.Add(row);
				}
			}
			res.Vertex = res._vertex.ToArray();
			res._vertex = null;
			return res;
		}

		void AddShape(Geometry geometry)
		{
			var shape = new ShapeRange();
			if (geometry != null)
				AddParts(shape, geometry);
			ShapeIndices.Add(shape);
		}

		/// <summary>
		/// A polygon gives one part per ring (shell first), a line one part, a point one part of one vertex.
		/// </summary>
		void AddParts(ShapeRange shape, Geometry geometry)
		{
			if (geometry is Polygon polygon)
			{
				AddPart(shape, polygon.ExteriorRing.Coordinates);
				foreach (var hole in polygon.InteriorRings)
					AddPart(shape, hole.Coordinates);
			}
			else if (geometry is GeometryCollection collection)
			{
				foreach (var item in collection.Geometries)
					AddParts(shape, item);
			}
			else if (!geometry.IsEmpty)
			{
				AddPart(shape, geometry.Coordinates);
			}
		}

		void AddPart(ShapeRange shape, Coordinate[] coords)
		{
			shape.Parts.Add(new PartRange { StartIndex = _vertex.Count / 2, NumVertices = coords.Length });
			foreach (var c in coords)
			{
				_vertex.Add(c.X);
				_vertex.Add(c.Y);
			}
		}

		/// <summary>
		/// Converts all vertices from the file's coordinate system to the given one. Without a known
		/// source system the vertices are left as they are.
		/// </summary>
		public void Reproject(ProjectionInfo dest)
		{
			if (Projection == null || dest == null)
				return;
			Projections.Reproject.ReprojectPoints(Vertex, null, Projection, dest, 0, Vertex.Length / 2);
			Projection = dest;
		}
	}
}
