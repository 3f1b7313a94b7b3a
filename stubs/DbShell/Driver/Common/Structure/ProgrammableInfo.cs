// Stand-in for DbShell's views and routines: ViewInfo, ProgrammableInfo (stored procedures, functions, triggers) and their parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DbShell.Driver.Common.Structure
{
	public class ViewInfo : NamedObjectInfo
	{
		public ViewInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.View;
		public string CreateSql { get; set; }
		/// <summary>Result columns of the view; null until the analyser has read them.</summary>
		public QueryResultInfo QueryInfo { get; set; }

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.SetText(xml, "CreateSql", CreateSql);
			if (QueryInfo != null) QueryInfo.SaveToXml(XmlHelper.Add(xml, "QueryInfo"));
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			CreateSql = XmlHelper.GetText(xml, "CreateSql");
			var qi = xml.SelectSingleNode("QueryInfo") as XmlElement;
			QueryInfo = null;
			if (qi != null)
			{
				QueryInfo = new QueryResultInfo();
				QueryInfo.LoadFromXml(qi);
			}
		}
	}

	public class ParameterInfo
	{
		public string Name { get; set; }
		/// <summary>SQL type, e.g. "nvarchar(50)".</summary>
		public string DataType { get; set; }
		public bool IsOutput { get; set; }
		public string DefaultValue { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}

	public abstract class ProgrammableInfo : NamedObjectInfo
	{
		protected ProgrammableInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public string CreateSql { get; set; }
		public List<ParameterInfo> Parameters { get; } = new List<ParameterInfo>();

		internal static ProgrammableInfo Create(string element, DatabaseInfo db)
		{
			switch (element)
			{
				case "StoredProcedure": return new StoredProcedureInfo(db);
				case "Function": return new FunctionInfo(db);
				default: return new TriggerInfo(db);
			}
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.SetText(xml, "CreateSql", CreateSql);
			foreach (var par in Parameters)
			{
				var x = XmlHelper.Add(xml, "Parameter");
				XmlHelper.Set(x, "Name", par.Name);
				XmlHelper.Set(x, "DataType", par.DataType);
				XmlHelper.Set(x, "IsOutput", par.IsOutput);
				XmlHelper.Set(x, "DefaultValue", par.DefaultValue);
			}
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			CreateSql = XmlHelper.GetText(xml, "CreateSql");
			Parameters.Clear();
			foreach (XmlElement x in xml.SelectNodes("Parameter"))
			{
				Parameters.Add(new ParameterInfo { Name = XmlHelper.Get(x, "Name"), DataType = XmlHelper.Get(x, "DataType"), IsOutput = XmlHelper.GetBool(x, "IsOutput"), DefaultValue = XmlHelper.Get(x, "DefaultValue") });
			}
		}
	}

	public class StoredProcedureInfo : ProgrammableInfo
	{
		public StoredProcedureInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.StoredProcedure;
	}

	public class FunctionInfo : ProgrammableInfo
	{
		public FunctionInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Function;
		/// <summary>Table-valued function (select * from f(...)).</summary>
		public bool HasTableResult { get; set; }
		/// <summary>SQL type of a scalar result, or "table".</summary>
		public string ResultType { get; set; }

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "HasTableResult", HasTableResult);
			XmlHelper.Set(xml, "ResultType", ResultType);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			HasTableResult = XmlHelper.GetBool(xml, "HasTableResult");
			ResultType = XmlHelper.Get(xml, "ResultType");
		}
	}

	public class TriggerInfo : ProgrammableInfo
	{
		public TriggerInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Trigger;
		/// <summary>Table or view the trigger belongs to.</summary>
		public NameWithSchema RelatedObjectName { get; set; }
		public TableInfo RelatedTable => RelatedObjectName == null ? null : OwnerDatabase?.FindTable(RelatedObjectName);
		public ViewInfo RelatedView => RelatedObjectName == null ? null : OwnerDatabase?.FindView(RelatedObjectName);

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "RelatedSchema", RelatedObjectName?.Schema);
			XmlHelper.Set(xml, "RelatedName", RelatedObjectName?.Name);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			RelatedObjectName = xml.HasAttribute("RelatedName") ? new NameWithSchema(XmlHelper.Get(xml, "RelatedSchema"), XmlHelper.Get(xml, "RelatedName")) : null;
		}
	}
}
