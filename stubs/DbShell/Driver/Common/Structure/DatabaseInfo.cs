// Stand-in for DbShell's DatabaseInfo: the analysed structure of one database (tables, views, routines, schemas), with lookups, cloning, linking, phase merging and XML persistence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.Structure
{
	public class SchemaInfo
	{
		public string Name { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}

	public class DatabaseInfo : IExplicitXmlPersistent
	{
		public List<TableInfo> Tables { get; } = new List<TableInfo>();
		public List<ViewInfo> Views { get; } = new List<ViewInfo>();
		public List<StoredProcedureInfo> StoredProcedures { get; } = new List<StoredProcedureInfo>();
		public List<FunctionInfo> Functions { get; } = new List<FunctionInfo>();
		public List<TriggerInfo> Triggers { get; } = new List<TriggerInfo>();
		public List<SchemaInfo> Schemas { get; } = new List<SchemaInfo>();
		public string DefaultSchema { get; set; }

		/// <summary>A new empty structure (nothing analysed yet).</summary>
		public static DatabaseInfo Empty => new DatabaseInfo();

		public IEnumerable<ProgrammableInfo> Programmables => StoredProcedures.Cast<ProgrammableInfo>().Concat(Functions).Concat(Triggers);

		IEnumerable<NamedObjectInfo> AllObjects => Tables.Cast<NamedObjectInfo>().Concat(Views).Concat(Programmables);

		/// <summary>All objects live in at most one schema.</summary>
		public bool IsSingleSchema => AllObjects.Select(x => x.Schema).Where(x => x != null).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1;

		static T FindLike<T>(IEnumerable<T> list, string schema, string name, string defaultSchema) where T : NamedObjectInfo
		{
			if (name == null) return null;
			var items = list.ToList();
			if (schema != null)
			{
				return items.FirstOrDefault(x => x.Schema == schema && x.Name == name)
					?? items.FirstOrDefault(x => String.Equals(x.Schema, schema, StringComparison.OrdinalIgnoreCase) && String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			}
			return items.FirstOrDefault(x => x.Name == name && (x.Schema == defaultSchema || x.Schema == null))
				?? items.FirstOrDefault(x => x.Name == name)
				?? items.FirstOrDefault(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		static T FindExact<T>(IEnumerable<T> list, NameWithSchema name, string defaultSchema) where T : NamedObjectInfo
		{
			if (name == null) return null;
			return list.FirstOrDefault(x => x.FullName == name) ?? (name.Schema == null ? FindLike(list, null, name.Name, defaultSchema) : null);
		}

		public TableInfo FindTable(NameWithSchema name)
		{
			return FindExact(Tables, name, DefaultSchema);
		}

		public TableInfo GetTable(NameWithSchema name)
		{
			return FindTable(name);
		}

		/// <summary>The table of that name, or a new empty table added to this database.</summary>
		public TableInfo FindOrCreateTable(NameWithSchema name)
		{
			var res = FindTable(name);
			if (res == null && name != null)
			{
				res = new TableInfo(this) { FullName = name };
				Tables.Add(res);
			}
			return res;
		}

		/// <summary>Edits this structure in place (e.g. drops objects to build a target for a diff).</summary>
		public DatabaseInfoAlterProcessor AlterProcessor => new DatabaseInfoAlterProcessor(this);

		public ViewInfo FindView(NameWithSchema name)
		{
			return FindExact(Views, name, DefaultSchema);
		}

		public ViewInfo GetView(NameWithSchema name)
		{
			return FindView(name);
		}

		/// <summary>Case-insensitive lookup; name may be "table", "schema.table" or "[schema].[table]".</summary>
		public TableInfo FindTableLike(string name)
		{
			var nm = NameWithSchema.Parse(name);
			return nm == null ? null : FindLike(Tables, nm.Schema, nm.Name, DefaultSchema);
		}

		public TableInfo FindTableLike(string schema, string name)
		{
			return FindLike(Tables, schema, name, DefaultSchema);
		}

		public ViewInfo FindViewLike(string name)
		{
			var nm = NameWithSchema.Parse(name);
			return nm == null ? null : FindLike(Views, nm.Schema, nm.Name, DefaultSchema);
		}

		public ViewInfo FindViewLike(string schema, string name)
		{
			return FindLike(Views, schema, name, DefaultSchema);
		}

		public ProgrammableInfo FindProgrammableLike(string name, bool procedures, bool functions)
		{
			var nm = NameWithSchema.Parse(name);
			return nm == null ? null : FindProgrammableLike(nm.Schema, nm.Name, procedures, functions);
		}

		public ProgrammableInfo FindProgrammableLike(string schema, string name, bool procedures, bool functions)
		{
			ProgrammableInfo res = null;
			if (procedures) res = FindLike(StoredProcedures, schema, name, DefaultSchema);
			if (res == null && functions) res = FindLike(Functions, schema, name, DefaultSchema);
			return res;
		}

		/// <summary>Deep copy with all links resolved inside the copy.</summary>
		public DatabaseInfo CloneDatabase()
		{
			var xml = XmlHelper.NewDocument().DocumentElement;
			SaveToXml(xml);
			var res = new DatabaseInfo();
			res.LoadFromXml(xml);
			return res;
		}

		/// <summary>Sets owners (database, table) on every object, resolves foreign keys and triggers, and lists the schemas in use.</summary>
		public void AfterLoadLink()
		{
			foreach (var obj in AllObjects) obj.OwnerDatabase = this;
			foreach (var table in Tables) table.AfterLoadLink();
			foreach (var schema in AllObjects.Select(x => x.Schema).Where(x => x != null).Distinct().ToList())
			{
				if (!Schemas.Any(x => x.Name == schema)) Schemas.Add(new SchemaInfo { Name = schema });
			}
		}

		/// <summary>Takes the objects that an analyser loaded in the given phase. A phase with the object names
		/// replaces the lists; other phases replace the objects they bring. Details the new object lacks
		/// (columns, constraints, SQL text, parameters, result columns) are kept from the old one.</summary>
		public void AssignPhaseData(DatabaseInfo src, DatabaseAnalysePhase phase)
		{
			if (src == null) return;
			bool names = phase.HasFlag(DatabaseAnalysePhase.BasicObjectNames);
			if (names)
			{
				if (src.DefaultSchema != null) DefaultSchema = src.DefaultSchema;
				if (src.Schemas.Any())
				{
					Schemas.Clear();
					Schemas.AddRange(src.Schemas);
				}
			}
			if ((phase & (DatabaseAnalysePhase.Tables | DatabaseAnalysePhase.Structures)) != 0) Merge(Tables, src.Tables, names, CarryTable);
			if ((phase & DatabaseAnalysePhase.Views) != 0) Merge(Views, src.Views, names, CarryView);
			if ((phase & DatabaseAnalysePhase.Routines) != 0)
			{
				Merge(StoredProcedures, src.StoredProcedures, names, CarryProgrammable);
				Merge(Functions, src.Functions, names, CarryProgrammable);
				Merge(Triggers, src.Triggers, names, CarryProgrammable);
			}
		}

		void Merge<T>(List<T> mine, List<T> theirs, bool replaceList, Action<T, T> carry) where T : NamedObjectInfo
		{
			var old = mine.ToList();
			if (replaceList) mine.Clear();
			foreach (var obj in theirs)
			{
				var prev = old.FirstOrDefault(x => x.FullName == obj.FullName);
				if (prev != null)
				{
					obj.GroupId = prev.GroupId;
					carry(obj, prev);
				}
				obj.OwnerDatabase = this;
				int idx = replaceList ? -1 : mine.IndexOf(prev);
				if (idx >= 0) mine[idx] = obj;
				else mine.Add(obj);
			}
		}

		static void CarryTable(TableInfo obj, TableInfo prev)
		{
			if (obj.Columns.Count == 0) obj.Columns.AddRange(prev.Columns);
			if (!obj.Constraints.Any())
			{
				foreach (var cnt in prev.Constraints.ToList()) obj.AddConstraint(cnt, true);
			}
		}

		static void CarryView(ViewInfo obj, ViewInfo prev)
		{
			if (obj.CreateSql == null) obj.CreateSql = prev.CreateSql;
			if (obj.QueryInfo == null) obj.QueryInfo = prev.QueryInfo;
		}

		static void CarryProgrammable<T>(T obj, T prev) where T : ProgrammableInfo
		{
			if (obj.CreateSql == null) obj.CreateSql = prev.CreateSql;
			if (obj.Parameters.Count == 0) obj.Parameters.AddRange(prev.Parameters);
			if (obj is FunctionInfo f && prev is FunctionInfo pf && f.ResultType == null)
			{
				f.ResultType = pf.ResultType;
				f.HasTableResult = pf.HasTableResult;
			}
			if (obj is TriggerInfo t && prev is TriggerInfo pt && t.RelatedObjectName == null) t.RelatedObjectName = pt.RelatedObjectName;
		}

		public void SaveToXml(XmlElement xml)
		{
			XmlHelper.Set(xml, "DefaultSchema", DefaultSchema);
			foreach (var schema in Schemas) XmlHelper.Add(xml, "Schema").SetAttribute("Name", schema.Name);
			foreach (var obj in AllObjects) obj.Save(XmlHelper.Add(xml, obj.ObjectType.ToString()));
		}

		public void LoadFromXml(XmlElement xml)
		{
			Tables.Clear();
			Views.Clear();
			StoredProcedures.Clear();
			Functions.Clear();
			Triggers.Clear();
			Schemas.Clear();
			DefaultSchema = XmlHelper.Get(xml, "DefaultSchema");
			foreach (XmlElement child in xml.ChildNodes.OfType<XmlElement>())
			{
				switch (child.Name)
				{
					case "Schema":
						Schemas.Add(new SchemaInfo { Name = child.GetAttribute("Name") });
						break;
					case "Table":
						var table = new TableInfo(this);
						table.Load(child);
						Tables.Add(table);
						break;
					case "View":
						var view = new ViewInfo(this);
						view.Load(child);
						Views.Add(view);
						break;
					case "StoredProcedure":
					case "Function":
					case "Trigger":
						var prg = ProgrammableInfo.Create(child.Name, this);
						prg.Load(child);
						if (prg is StoredProcedureInfo sp) StoredProcedures.Add(sp);
						else if (prg is FunctionInfo fn) Functions.Add(fn);
						else Triggers.Add((TriggerInfo)prg);
						break;
				}
			}
			AfterLoadLink();
		}
	}
}
