/*
 * Presents a primary key constraint and turns the CREATE, DROP and RENAME templates into the
 * matching dumper calls; other template names produce no output.
 */
#region Using directives

using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class PrimaryKeyAppObject : IndexOrKeyAppObject
	{
		public PrimaryKeyAppObject(PrimaryKeyInfo pk) : base(pk)
		{
		}

		public PrimaryKeyInfo PrimaryKey
		{
			get { return (PrimaryKeyInfo) _constraint; }
		}

		public override string ObjectType
		{
			get { return "Primary Key"; }
		}

		public override string Image
		{
			get { return @"/Images/primary_keysmall.png"; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreatePrimaryKey(PrimaryKey);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropPrimaryKey(PrimaryKey);
					dmp.EndCommand();
					break;
				case "RENAME":
					// The key's own name is passed, so the generated rename statement names the
					// key's current name as its target.
					dmp.RenameConstraint(PrimaryKey, PrimaryKey.ConstraintName);
					dmp.EndCommand();
					break;
			}
		}
	}
}
