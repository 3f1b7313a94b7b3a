/*
 * Presents a stored function, turning template names into dumper calls and building an EXECUTE
 * script that either selects from or calls the function with placeholder arguments. Executing is
 * the default action, while the Alter popup opens the ALTER template. Renames go through
 * RenameDatabaseObject with the dumper's rename call.
 */
#region Using directives

using System.Linq;
using TeldaVan.Core.Interfaces;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using TeldaVan.Core.MainWindow;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class FunctionAppObject : ProgrammableAppObject
	{
		public FunctionAppObject(FunctionInfo function) : base(function)
		{
		}

		public FunctionInfo Function
		{
			get { return (FunctionInfo) Programmable; }
		}

		public string ResultType
		{
			get { return Function.ResultType; }
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			switch (template)
			{
				case "CREATE":
					dmp.CreateFunction(Function);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropFunction(Function, true);
					dmp.EndCommand();
					break;
				case "ALTER":
					dmp.AlterFunction(Function);
					dmp.EndCommand();
					break;
				case "RENAME":
					// The RENAME template passes the current name as the target; DoRename is where
					// a real new name is supplied.
					dmp.RenameFunction(Function, Function.Name);
					dmp.EndCommand();
					break;
				case "CHANGE SCHEMA":
					dmp.ChangeFunctionSchema(Function, Function.Schema);
					dmp.EndCommand();
					break;
				case "EXECUTE":
					GenerateExecuteTemplate(dmp);
					break;
			}
		}

		void GenerateExecuteTemplate(ISqlDumper dmp)
		{
			// Schema use is switched on for the passed dumper and is not reset afterwards, so
			// later output on the same dumper keeps it.
			dmp.FormatProperties.UseSchema = true;

			// Table-valued functions are read with select * from, while scalar ones are selected
			// directly.
			if (Function.HasTableResult)
			{
				dmp.Put("^select * ^from %f (", Function.FullName);
			}
			else
			{
				dmp.Put("^select %f (", Function.FullName);
			}

			// With no parameters only the call text and the closing parenthesis are written.
			if (Function.Parameters.Count > 0)
			{
				dmp.Put("&>");

				GenerateParametersTemplate(dmp);

				dmp.Put("&<");
				dmp.Put("&n");
			}
			dmp.Put(")");
			dmp.EndCommand();
		}

		protected void GenerateParametersTemplate(ISqlDumper dmp)
		{
			// first starts false and turns true after the first parameter, so a comma goes before
			// every parameter except the first; each parameter also gets a trailing comment with
			// its name and data type.
			bool first = false;

			foreach (var p in Programmable.Parameters)
			{
				dmp.Put("&n");

				if (first)
				{
					dmp.Put(",");
				}

				dmp.Put("%s", GetParameterDefaultValue(p));
				dmp.Put(" -- %s: %s", p.Name, p.DataType);
				first = true;
			}
		}

		[PopupMenu("Alter function", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png")]
		public void ChangeDefinition()
		{
			OpenGeneratedSqlTemplate("ALTER");
		}

		public override string Image
		{
			get { return @"/Images/functionsmall.png"; }
		}

		public override string GetCoveringObjectKey()
		{
			return TeldaVan.Core.Utility.PropertySerializer.Serialize("function", new[]
				{
					"name", Programmable.Name,
					"schema", Programmable.Schema
				});
		}

		public override string GetRenameSource()
		{
			return Function.Name;
		}

		public override void DefaultAction()
		{
			OpenGeneratedSqlTemplate("EXECUTE");
		}

		public override void DoRename(string newName)
		{
			RenameDatabaseObject(dmp => dmp.RenameFunction(Function, newName));
		}		
	}
}
