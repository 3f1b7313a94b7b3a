// Stand-in for DbShell's ShapeFileModel: an ESRI shape file read into memory (geometry and .dbf attributes), optionally reprojected; rows of attributes with WKT, or vertices.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DbShell.Dbf;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DotSpatial.Data;
using DotSpatial.Projections;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;

namespace DbShell.Spatial
{
	public class ShapeFileModel
	{
		static readonly GeometryFactory _factory = new GeometryFactory();
		readonly string _file;
		TableInfo _attributes;

		ShapeFileModel(string file)
		{
			_file = file;
		}

		/// <summary>Shapes as vertex ranges (in the projection asked for, when the file names its own).</summary>
		public Shapefile Shape { get; private set; }

		/// <summary>Rows begin with a FileName column (the shape file's name), to tell several files apart.</summary>
		public bool AddFileIdentifier { get; set; }

		public static ShapeFileModel OpenFile(string file, ProjectionInfo projection = null)
		{
			var res = new ShapeFileModel(file);
			res.Shape = Shapefile.OpenFile(file);
			if (projection != null) res.Shape.Reproject(projection);
			string dbf = Path.ChangeExtension(file, ".dbf");
			res._attributes = File.Exists(dbf) ? DbfFile.ReadStructure(dbf, Encoding.UTF8) : new TableInfo(null);
			return res;
		}

		/// <summary>[FileName,] the attribute columns, Geometry (WKT) and ShapeIndex (int, last).</summary>
		public TableInfo GetDataStructure()
		{
			var res = new TableInfo(null);
			if (AddFileIdentifier) AddFileColumn(res);
			foreach (var col in _attributes.Columns) res.Columns.Add(col.CloneColumn(res));
			res.Columns.Add(new ColumnInfo(res) { Name = "Geometry", DataType = "nvarchar", Length = -1 });
			res.Columns.Add(new ColumnInfo(res) { Name = "ShapeIndex", DataType = "int", NotNull = true });
			return res;
		}

		internal static void AddFileColumn(TableInfo table)
		{
			table.Columns.Add(new ColumnInfo(table) { Name = "FileName", DataType = "nvarchar", Length = 250 });
		}

		internal IEnumerable<ICdlRecord> ReadData(TableInfo structure)
		{
			var table = Shape.DataTable;
			for (int i = 0; i < Shape.ShapeIndices.Count; i++)
			{
				var values = new object[structure.ColumnCount];
				int c = 0;
				if (AddFileIdentifier) values[c++] = Path.GetFileName(_file);
				foreach (var col in _attributes.Columns)
				{
					object v = table.Columns.Contains(col.Name) && i < table.Rows.Count ? table.Rows[i][col.Name] : null;
					values[c++] = ConvertValue(v, col.DataType);
				}
				values[c++] = GetGeometry(i)?.AsText();
				values[c] = i;
				yield return new ArrayDataRecord(structure, values);
			}
		}

		static object ConvertValue(object v, string dataType)
		{
			if (v == null || v is DBNull) return null;
			var inv = CultureInfo.InvariantCulture;
			switch (dataType)
			{
				case "int": return Convert.ToInt32(v, inv);
				case "bigint": return Convert.ToInt64(v, inv);
				case "decimal": return Convert.ToDecimal(v, inv);
				case "float": return Convert.ToDouble(v, inv);
				case "bit": return Convert.ToBoolean(v, inv);
				case "date": return Convert.ToDateTime(v, inv);
			}
			return Convert.ToString(v, inv).Trim();
		}

		/// <summary>The shape of a record as an NTS geometry (null for a null shape); polygon rings are grouped into polygons with their holes.</summary>
		Geometry GetGeometry(int index)
		{
			var parts = Shape.ShapeIndices[index].Parts.Select(p => Enumerable.Range(p.StartIndex, p.NumVertices).Select(k => new Coordinate(Shape.Vertex[k * 2], Shape.Vertex[k * 2 + 1])).ToArray()).Where(p => p.Length > 0).ToList();
			if (parts.Count == 0) return null;
			var type = Shape.Header.ShapeType;
			int kind = type == ShapeType.MultiPatch ? 5 : (int)type % 10;
			switch (kind)
			{
				case 1:
					return _factory.CreatePoint(parts[0][0]);
				case 8:
					return _factory.CreateMultiPointFromCoords(parts.SelectMany(p => p).ToArray());
				case 3:
					if (parts.Count == 1) return _factory.CreateLineString(parts[0]);
					return _factory.CreateMultiLineString(parts.Select(p => _factory.CreateLineString(p)).ToArray());
			}
			// a ring inside the last shell and turning the other way is a hole of it
			var polygons = new List<(LinearRing Shell, List<LinearRing> Holes)>();
			foreach (var part in parts)
			{
				var ring = _factory.CreateLinearRing(part[0].Equals2D(part[part.Length - 1]) ? part : part.Concat(new[] { part[0] }).ToArray());
				if (polygons.Count > 0)
				{
					var last = polygons[polygons.Count - 1];
					if (Orientation.IsCCW(ring.CoordinateSequence) != Orientation.IsCCW(last.Shell.CoordinateSequence)
						&& PointLocation.IsInRing(part[0], last.Shell.Coordinates))
					{
						last.Holes.Add(ring);
						continue;
					}
				}
				polygons.Add((ring, new List<LinearRing>()));
			}
			var res = polygons.Select(p => _factory.CreatePolygon(p.Shell, p.Holes.ToArray())).ToArray();
			return res.Length == 1 ? (Geometry)res[0] : _factory.CreateMultiPolygon(res);
		}

		/// <summary>[FileName,] ShapeIndex, PartIndex, VertexIndex, X, Y for every vertex.</summary>
		internal IEnumerable<ICdlRecord> ReadVertices(TableInfo structure)
		{
			for (int i = 0; i < Shape.ShapeIndices.Count; i++)
			{
				var parts = Shape.ShapeIndices[i].Parts;
				for (int p = 0; p < parts.Count; p++)
				{
					for (int j = 0; j < parts[p].NumVertices; j++)
					{
						int k = parts[p].StartIndex + j;
						var values = new List<object>();
						if (AddFileIdentifier) values.Add(Path.GetFileName(_file));
						values.AddRange(new object[] { i, p, j, Shape.Vertex[k * 2], Shape.Vertex[k * 2 + 1] });
						yield return new ArrayDataRecord(structure, values.ToArray());
					}
				}
			}
		}

		/// <summary>Releases the shapes read.</summary>
		public void Close()
		{
			Shape = null;
		}
	}
}
