// Stand-in for DbShell's shape file commands and sources: ShpOpen/ShpClose keep a shape file open under a name; ShpDataReader and ShpVertexReader read it as rows.
using System;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DotSpatial.Projections;

namespace DbShell.Spatial
{
	public class ShpOpen : RunnableBase
	{
		public string Name { get; set; }
		public string File { get; set; }
		public DataFormatSettings DataFormat { get; set; }
		/// <summary>Name of a world geographic coordinate system (e.g. WGS1984) the vertices are converted to; empty keeps the file's.</summary>
		public string Projection { get; set; }
		public bool AddFileIdentifier { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var projection = String.IsNullOrEmpty(Projection) ? null : KnownCoordinateSystems.Geographic.World.GetProjection(Projection);
			var model = ShapeFileModel.OpenFile(context.ResolveFile(context.Replace(File), ResolveFileMode.Input), projection);
			model.AddFileIdentifier = AddFileIdentifier;
			context.SetVariable(VariableName(Name), model);
		}

		internal static string VariableName(string name)
		{
			return "shape-file:" + name;
		}

		internal static ShapeFileModel Find(IShellContext context, string name)
		{
			var res = context.GetVariable(VariableName(name)) as ShapeFileModel;
			if (res == null) throw new InvalidOperationException("Shape file is not open: " + name);
			return res;
		}
	}

	public class ShpClose : RunnableBase
	{
		public string Name { get; set; }

		protected override void DoRun(IShellContext context)
		{
			ShpOpen.Find(context, Name).Close();
			context.SetVariable(ShpOpen.VariableName(Name), null);
		}
	}

	/// <summary>Attributes of each shape, its geometry as WKT and its index.</summary>
	public class ShpDataReader : ITabularDataSource
	{
		/// <summary>Name the file was opened under by ShpOpen.</summary>
		public string Name { get; set; }
		/// <summary>An open model read instead of the named one.</summary>
		public ShapeFileModel ModelOverride { get; set; }

		ShapeFileModel GetModel(IShellContext context)
		{
			return ModelOverride ?? ShpOpen.Find(context, Name);
		}

		public TableInfo GetRowFormat(IShellContext context)
		{
			return GetModel(context).GetDataStructure();
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var model = GetModel(context);
			var structure = model.GetDataStructure();
			return new CdlRecordsReader(structure, model.ReadData(structure));
		}
	}

	/// <summary>Every vertex of every shape part.</summary>
	public class ShpVertexReader : ITabularDataSource
	{
		public string Name { get; set; }

		public TableInfo GetRowFormat(IShellContext context)
		{
			return ShapeFileVertexReader.GetStructure(ShpOpen.Find(context, Name).AddFileIdentifier);
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var model = ShpOpen.Find(context, Name);
			var structure = ShapeFileVertexReader.GetStructure(model.AddFileIdentifier);
			return new CdlRecordsReader(structure, model.ReadVertices(structure));
		}
	}

	public static class ShapeFileVertexReader
	{
		public static TableInfo GetStructure(bool addFileIdentifier)
		{
			var res = new TableInfo(null);
			if (addFileIdentifier) ShapeFileModel.AddFileColumn(res);
			foreach (var name in new[] { "ShapeIndex", "PartIndex", "VertexIndex" })
				res.Columns.Add(new ColumnInfo(res) { Name = name, DataType = "int", NotNull = true });
			res.Columns.Add(new ColumnInfo(res) { Name = "X", DataType = "float", NotNull = true });
			res.Columns.Add(new ColumnInfo(res) { Name = "Y", DataType = "float", NotNull = true });
			return res;
		}
	}
}
