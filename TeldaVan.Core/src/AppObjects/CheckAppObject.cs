/*
 * Presents a check constraint as an application object and turns the CREATE, DROP and RENAME
 * template names into dumper calls; any other template name writes nothing.
 */
#region Using directives

using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class CheckAppObject : IndexOrKeyAppObject
	{
		public CheckAppObject(CheckInfo check) : base(check)
		{
		}

		public override string ObjectType
		{
			get { return "Check"; }
		}

		public override string Image
		{
			get { return @"/Images/checksmall.png"; }
		}

		public CheckInfo Check
		{
			get { return (CheckInfo) _constraint; }
		}

		public override string ColumnsText
		{
			// Check constraints carry an expression rather than a column list, so the definition
			// text stands in for the columns shown by the base class.
			get { return Check.Definition; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateCheck(Check);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropCheck(Check);
					dmp.EndCommand();
					break;
				case "RENAME":
					dmp.RenameConstraint(Check, Check.ConstraintName);
					dmp.EndCommand();
					break;
			}
		}
	}
}
