/*
 * Presents a trigger, mapping CREATE, DROP, ALTER, RENAME and CHANGE SCHEMA templates to dumper
 * calls; unlike functions it has no EXECUTE template and reports execution as disabled. Opening
 * the ALTER template is both the popup command and the default action, and renames go through
 * RenameDatabaseObject.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.TreeModel;
using DbShell.Driver.Common.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class TriggerAppObject : ProgrammableAppObject
	{
		public TriggerAppObject(TriggerInfo trigger) : base(trigger)
		{
		}

		public TriggerInfo Trigger
		{
			get { return (TriggerInfo) Programmable; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateTrigger(Trigger);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropTrigger(Trigger, true);
					dmp.EndCommand();
					break;
				case "ALTER":
					dmp.AlterTrigger(Trigger);
					dmp.EndCommand();
					break;
				case "RENAME":
					dmp.RenameTrigger(Trigger, Trigger.Name);
					dmp.EndCommand();
					break;
				case "CHANGE SCHEMA":
					// The current schema is passed, so the template moves the trigger to the
					// schema it is already in.
					dmp.ChangeTriggerSchema(Trigger, Trigger.Schema);
					dmp.EndCommand();
					break;
			}
		}

		[PopupMenu("Alter trigger...", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png", GroupName = "1", Weight = MenuWeights.Edit1)]
		public void ChangeDefinition()
		{
			OpenGeneratedSqlTemplate("ALTER");
		}

		public override void DefaultAction()
		{
			ChangeDefinition();
		}

		public override string Image
		{
			get { return @"/Images/triggersmall.png"; }
		}

		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("trigger", new[]
				{
					"name", Programmable.Name,
					"schema", Programmable.Schema
				});
		}

		public override bool ExecuteEnabled
		{
			// This override reports execution as off for every trigger.
			get { return false; }
		}

		public override string ParametersText
		{
			get
			{
				// A related view takes precedence over a related table; with neither, the text is
				// null.
				if (Trigger.RelatedView != null)
				{
					return Trigger.RelatedView.FullName.ToString();
				}

				if (Trigger.RelatedTable != null)
				{
					return Trigger.RelatedTable.FullName.ToString();
				}

				return null;
			}
		}

		public override string GetRenameSource()
		{
			return Trigger.Name;
		}

		public override void DoRename(string newName)
		{
			// The new name is passed to the dumper's trigger rename call inside
			// RenameDatabaseObject.
			RenameDatabaseObject(dmp => dmp.RenameTrigger(Trigger, newName));
		}
	}
}
