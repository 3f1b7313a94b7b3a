/*
 * Presents an index, mapping CREATE, DROP and RENAME templates to the dumper and splitting its
 * columns into key and included lists in the tree.
 */
#region Using directives

using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.TreeModel;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class IndexAppObject : IndexOrKeyAppObject
	{
		public IndexAppObject(IndexInfo index) : base(index)
		{
		}

		public override string ObjectType
		{
			get { return "Index"; }
		}

		public override string Image
		{
			get { return @"/Images/indexsmall.png"; }
		}

		public IndexInfo Index
		{
			get { return (IndexInfo) _constraint; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateIndex(Index);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropIndex(Index);
					dmp.EndCommand();
					break;
				case "RENAME":
					dmp.RenameConstraint(Index, Index.ConstraintName);
					dmp.EndCommand();
					break;
			}
		}

		public override void GetNestedCollections(List<TreeCollection> collections)
		{
			// Calls AppObject's version through the helper, skipping the single Columns collection
			// that IndexOrKeyAppObject would add, so the two filtered lists replace it.
			CallBaseGetNestedCollections(collections);

			// The two filters split on IsIncluded, so each column lands in exactly one of the two
			// lists.
			collections.Add(new TreeCollection("Index columns", "/Images/columnsmall.png", () => GetColumns(x => !x.IsIncluded)));
			collections.Add(new TreeCollection("Included columns", "/Images/indexsmall.png", () => GetColumns(x => x.IsIncluded)));
		}
	}
}
