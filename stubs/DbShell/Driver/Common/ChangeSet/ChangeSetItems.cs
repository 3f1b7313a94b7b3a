// Stand-in for DbShell's change set items: inserted rows, updates and deletes of one table, with their column conditions and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.ChangeSet
{
	/// <summary>A filter (in the grid's filter syntax) on one column.</summary>
	public class ChangeSetCondition
	{
		[XmlElem]
		public string Column { get; set; }

		[XmlElem]
		public string Expression { get; set; }
	}

	/// <summary>A column value; stored in XML with its type so that it loads back as the same value.</summary>
	public class ChangeSetValue : IExplicitXmlPersistent
	{
		public string Column { get; set; }
		public object Value { get; set; }

		public void SaveToXml(XmlElement xml)
		{
			if (Column != null) xml.SetAttribute("Column", Column);
			if (Value == null || Value is DBNull) return;
			var el = xml.OwnerDocument.CreateElement("Value");
			xml.AppendChild(el);
			string type, text;
			switch (Value)
			{
				case byte[] bytes: type = "binary"; text = Convert.ToBase64String(bytes); break;
				case bool b: type = "bool"; text = b ? "true" : "false"; break;
				case DateTime dt: type = "datetime"; text = dt.ToString("o", CultureInfo.InvariantCulture); break;
				case Guid g: type = "guid"; text = g.ToString(); break;
				case string s: type = "string"; text = s; break;
				case double d: type = "double"; text = d.ToString("R", CultureInfo.InvariantCulture); break;
				case float f: type = "double"; text = ((double)f).ToString("R", CultureInfo.InvariantCulture); break;
				case decimal m: type = "decimal"; text = m.ToString(CultureInfo.InvariantCulture); break;
				default:
					if (Value is IConvertible && Value.GetType().IsPrimitive)
					{
						type = "long";
						text = Convert.ToInt64(Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
					}
					else
					{
						type = "string";
						text = Convert.ToString(Value, CultureInfo.InvariantCulture);
					}
					break;
			}
			el.SetAttribute("Type", type);
			el.InnerText = text;
		}

		public void LoadFromXml(XmlElement xml)
		{
			Column = xml.HasAttribute("Column") ? xml.GetAttribute("Column") : null;
			Value = null;
			var el = xml.FindElement("Value");
			if (el == null) return;
			var text = el.InnerText;
			switch (el.GetAttribute("Type"))
			{
				case "binary": Value = Convert.FromBase64String(text); break;
				case "bool": Value = text == "true"; break;
				case "datetime": Value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); break;
				case "guid": Value = Guid.Parse(text); break;
				case "double": Value = double.Parse(text, CultureInfo.InvariantCulture); break;
				case "decimal": Value = decimal.Parse(text, CultureInfo.InvariantCulture); break;
				case "long": Value = long.Parse(text, CultureInfo.InvariantCulture); break;
				default: Value = text; break;
			}
		}
	}

	public abstract class ChangeSetItem
	{
		[XmlElem]
		public NameWithSchema TargetTable { get; set; }

		internal static void SetValue(List<ChangeSetValue> values, string column, object value)
		{
			var existing = values.FirstOrDefault(x => x.Column == column);
			if (existing != null) existing.Value = value;
			else values.Add(new ChangeSetValue { Column = column, Value = value });
		}

		/// <summary>
		/// Conditions of a referencing table that select the rows referring to the rows this item's conditions select:
		/// possible when every condition is on a referenced column (e.g. the primary key); null otherwise.
		/// </summary>
		internal static List<ChangeSetCondition> MapConditions(List<ChangeSetCondition> conditions, ForeignKeyInfo fk)
		{
			if (conditions.Count == 0) return null;
			var res = new List<ChangeSetCondition>();
			foreach (var cond in conditions)
			{
				int index = fk.RefColumns.FindIndex(x => String.Equals(x.RefColumnName, cond.Column, StringComparison.OrdinalIgnoreCase));
				if (index < 0 || index >= fk.Columns.Count) return null;
				res.Add(new ChangeSetCondition { Column = fk.Columns[index].RefColumnName, Expression = cond.Expression });
			}
			return res;
		}

		internal static TableInfo FindTable(DatabaseInfo db, NameWithSchema name)
		{
			if (db == null || name == null) return null;
			return db.FindTable(name) ?? db.FindTableLike(name.Schema, name.Name);
		}
	}

	public class ChangeSetInsertItem : ChangeSetItem
	{
		[XmlCollection(typeof(ChangeSetValue))]
		public List<ChangeSetValue> Values { get; set; } = new List<ChangeSetValue>();

		public void UpdateValue(string column, object value)
		{
			SetValue(Values, column, value);
		}
	}

	public class ChangeSetUpdateItem : ChangeSetItem
	{
		[XmlCollection(typeof(ChangeSetValue))]
		public List<ChangeSetValue> Values { get; set; } = new List<ChangeSetValue>();

		[XmlCollection(typeof(ChangeSetCondition))]
		public List<ChangeSetCondition> Conditions { get; set; } = new List<ChangeSetCondition>();

		/// <summary>Also changes the referencing columns of other tables when a key is changed.</summary>
		[XmlElem]
		public bool UpdateReferences { get; set; }

		[XmlElem]
		public bool DisableReferencedForeignKeys { get; set; }

		public void UpdateValue(string column, object value)
		{
			SetValue(Values, column, value);
		}

		/// <summary>Whether a primary key column of the target table is changed.</summary>
		public bool IsUpdatingPk(DatabaseInfo db)
		{
			var table = FindTable(db, TargetTable);
			if (table?.PrimaryKey == null) return false;
			return table.PrimaryKey.Columns.Any(pk => Values.Any(v => String.Equals(v.Column, pk.RefColumnName, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>Updates of the referencing columns in other tables (recursively), for rows whose references can be told from the conditions.</summary>
		public List<ChangeSetUpdateItem> GenerateCascadeUpdates(DatabaseInfo db)
		{
			var res = new List<ChangeSetUpdateItem>();
			GenerateCascadeUpdates(db, res, new HashSet<NameWithSchema>());
			return res;
		}

		void GenerateCascadeUpdates(DatabaseInfo db, List<ChangeSetUpdateItem> res, HashSet<NameWithSchema> visited)
		{
			var table = FindTable(db, TargetTable);
			if (table == null || !visited.Add(table.FullName)) return;
			foreach (var fk in table.GetReferences())
			{
				var values = new List<ChangeSetValue>();
				for (int i = 0; i < fk.RefColumns.Count && i < fk.Columns.Count; i++)
				{
					var val = Values.FirstOrDefault(v => String.Equals(v.Column, fk.RefColumns[i].RefColumnName, StringComparison.OrdinalIgnoreCase));
					if (val != null) values.Add(new ChangeSetValue { Column = fk.Columns[i].RefColumnName, Value = val.Value });
				}
				if (values.Count == 0) continue;
				var conds = MapConditions(Conditions, fk);
				if (conds == null) continue;
				var child = new ChangeSetUpdateItem
				{
					TargetTable = fk.OwnerTable.FullName,
					Values = values,
					Conditions = conds,
				};
				res.Add(child);
				child.GenerateCascadeUpdates(db, res, visited);
			}
		}
	}

	public class ChangeSetDeleteItem : ChangeSetItem
	{
		[XmlCollection(typeof(ChangeSetCondition))]
		public List<ChangeSetCondition> Conditions { get; set; } = new List<ChangeSetCondition>();

		/// <summary>Also deletes the rows of other tables that refer to the deleted rows.</summary>
		[XmlElem]
		public bool DeleteReferencesCascade { get; set; }

		/// <summary>
		/// Deletes of the referencing rows in other tables, innermost first (so they can run before this delete),
		/// for references that can be told from the conditions.
		/// </summary>
		public List<ChangeSetDeleteItem> GenerateCascadeDeletions(DatabaseInfo db)
		{
			var res = new List<ChangeSetDeleteItem>();
			GenerateCascadeDeletions(db, res, new HashSet<NameWithSchema>());
			return res;
		}

		void GenerateCascadeDeletions(DatabaseInfo db, List<ChangeSetDeleteItem> res, HashSet<NameWithSchema> visited)
		{
			var table = FindTable(db, TargetTable);
			if (table == null || !visited.Add(table.FullName)) return;
			foreach (var fk in table.GetReferences())
			{
				var conds = MapConditions(Conditions, fk);
				if (conds == null) continue;
				var child = new ChangeSetDeleteItem
				{
					TargetTable = fk.OwnerTable.FullName,
					Conditions = conds,
				};
				child.GenerateCascadeDeletions(db, res, visited);
				res.Add(child);
			}
			visited.Remove(table.FullName);
		}
	}
}
