/*
 * Presents a foreign key constraint, listing its columns paired with the referenced columns and
 * mapping CREATE, DROP and RENAME templates to the dumper; other names write nothing.
 */
#region Using directives

using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class ForeignKeyAppObject : IndexOrKeyAppObject
	{
		public ForeignKeyAppObject(ForeignKeyInfo pk) : base(pk)
		{
		}

		public override string ObjectType
		{
			get { return "Foreign Key"; }
		}

		public override string Image
		{
			get { return @"/Images/foreign_keysmall.png"; }
		}

		public ForeignKeyInfo ForeignKey
		{
			get { return (ForeignKeyInfo) _constraint; }
		}

		public override string ColumnsText
		{
			get
			{
				// Columns and RefColumns are paired by position: a pair with equal names shows one
				// name, otherwise "local=>referenced", e.g. CustomerId with Id gives
				// "CustomerId=>Id". Zip stops at the shorter list, and CreateDelimitedText joins
				// the parts with a comma.
				return ForeignKey.Columns
					.Zip(ForeignKey.RefColumns, (x, y) => x.RefColumnName == y.RefColumnName ? x.RefColumnName : x.RefColumnName + "=>" + y.RefColumnName)
						.CreateDelimitedText(",");
			}
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateForeignKey(ForeignKey);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropForeignKey(ForeignKey);
					dmp.EndCommand();
					break;
				case "RENAME":
					dmp.RenameConstraint(ForeignKey, ForeignKey.ConstraintName);
					dmp.EndCommand();
					break;
			}
		}
	}
}
