/*
 * Presents a unique constraint, mapping CREATE, DROP and RENAME template names to the dumper's
 * unique and constraint calls; other names write nothing.
 */
#region Using directives

using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class UniqueAppObject : IndexOrKeyAppObject
	{
		public UniqueAppObject(UniqueInfo unique) : base(unique)
		{
		}

		public override string ObjectType
		{
			get { return "Unique"; }
		}

		public override string Image
		{
			get { return @"/Images/uniquesmall.png"; }
		}

		public UniqueInfo Unique
		{
			get { return (UniqueInfo) _constraint; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateUnique(Unique);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropUnique(Unique);
					dmp.EndCommand();
					break;
				case "RENAME":
					// RenameConstraint receives the constraint's current name, so the template
					// renames it to the same name.
					dmp.RenameConstraint(Unique, Unique.ConstraintName);
					dmp.EndCommand();
					break;
			}
		}
	}
}
