// Stand-in for DbShell's DML framework base: a node of a SQL statement tree that writes itself through ISqlDumper.
using System.Collections.Generic;
using System.IO;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;

namespace DbShell.Driver.Common.DmlFramework
{
	/// <summary>Values of named variables (column paths, column names) that conditions are evaluated against in memory.</summary>
	public interface IDmlfNamespace
	{
		object GetValue(string variable);
	}

	public abstract class DmlfBase
	{
		public abstract void GenSql(ISqlDumper dmp);

		/// <summary>Direct child nodes, for tree walks.</summary>
		protected virtual IEnumerable<DmlfBase> GetChildren()
		{
			yield break;
		}

		/// <summary>All nodes of type T in the tree under node (node included), depth first.</summary>
		public static List<T> ExtractNodes<T>(DmlfBase node)
			where T : DmlfBase
		{
			var res = new List<T>();
			Collect(node, res);
			return res;
		}

		static void Collect<T>(DmlfBase node, List<T> res)
			where T : DmlfBase
		{
			if (node == null) return;
			if (node is T t) res.Add(t);
			foreach (var child in node.GetChildren())
			{
				Collect(child, res);
			}
		}

		/// <summary>SQL text of this node in the factory's dialect.</summary>
		public string ToSql(IDatabaseFactory factory)
		{
			var sw = new StringWriter();
			var props = new SqlFormatProperties();
			var dmp = factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, props), props);
			GenSql(dmp);
			return sw.ToString();
		}
	}
}
