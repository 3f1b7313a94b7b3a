/*
 * Common base for constraint-backed objects: it holds the ConstraintInfo, exposes its name, table
 * and column list, offers CREATE, DROP and RENAME templates with CREATE as the default, and builds
 * column child nodes for the tree. Subclasses supply the dumper calls for each template and cast
 * the stored constraint to their own type.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.TreeModel;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public abstract class IndexOrKeyAppObject : AppObject
	{
		/// <summary>
		/// Set only by the constructor and read by subclasses through casts to their own constraint
		/// type.
		/// </summary>
		protected ConstraintInfo _constraint;

		protected IndexOrKeyAppObject(ConstraintInfo constraint)
		{
			_constraint = constraint;
		}

		public override string DisplayName
		{
			get { return _constraint.ConstraintName; }
		}

		public string IndexOrKeyName
		{
			get { return _constraint.ConstraintName; }
		}

		public virtual string ColumnsText
		{
			get
			{
				// Constraints without a column list, such as checks, give null here unless a
				// subclass overrides the property.
				var columnsConstraintInfo = _constraint as ColumnsConstraintInfo;

				if (columnsConstraintInfo != null)
				{
					return columnsConstraintInfo.Columns.Select(x => x.RefColumnName).CreateDelimitedText(",");
				}

				return null;
			}
		}

		public string TableName
		{
			get { return _constraint.OwnerTable.Name; }
		}

		public override void GetPredefinedSqlTemplates(HashSet<string> templates)
		{
			// Base templates are kept and the three constraint templates are added; the set
			// ignores duplicates.
			base.GetPredefinedSqlTemplates(templates);
			templates.Add("CREATE");
			templates.Add("DROP");
			templates.Add("RENAME");
		}

		public override string GetDefaultPredefinedSqlTemplate()
		{
			return "CREATE";
		}

		public override DatabaseObjectInfo DatabaseObject
		{
			get { return _constraint; }
		}

		public override string GetRenameSource()
		{
			return _constraint.ConstraintName;
		}

		public override void DoRename(string newName)
		{
			RenameDatabaseObject(dmp => dmp.RenameConstraint(_constraint, newName));
		}

		public List<ColumnRefAppObject> GetColumns()
		{
			return GetColumns(null);
		}

		public List<ColumnRefAppObject> GetColumns(Func<ColumnReference, bool> filter)
		{
			var cc = _constraint as ColumnsConstraintInfo;

			// Constraints without columns yield an empty list rather than null.
			if (cc == null)
			{
				return new List<ColumnRefAppObject>();
			}

			if (filter == null)
			{
				// A null filter means every column is kept.
				filter = (x) => true;
			}

			return cc.Columns.Where(filter).Select(x => new ColumnRefAppObject(x.RefColumnName)).ToList();
		}

		public override void GetNestedCollections(List<TreeCollection> collections)
		{
			base.GetNestedCollections(collections);
			collections.Add(new TreeCollection("Columns", "/Images/columnsmall.png", GetColumns));
		}

		// For lazy descendant developers
		protected void CallBaseGetNestedCollections(List<TreeCollection> collections)
		{
			// Calls AppObject's version directly, letting a subclass leave out the Columns
			// collection that the override above adds.
			base.GetNestedCollections(collections);
		}

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return AppObject.QuickSearchTest(text,
															new FilterableObjectData
																{
																	Name = IndexOrKeyName,
																	AllowContent = allowContent,
																	GetContentFunc = GetConstraintFilterContent,
																});
		}

		List<string> GetConstraintFilterContent()
		{
			// Quick search content is the list of referenced column names; for constraints without
			// columns it is null, unlike the empty list from GetColumns.
			var cc = _constraint as ColumnsConstraintInfo;

			if (cc == null)
			{
				return null;
			}

			return cc.Columns.Select(x => x.RefColumnName).ToList();
		}
	}
}
