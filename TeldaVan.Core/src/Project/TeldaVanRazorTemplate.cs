/*
 * Base class for Razor templates that gives template code the module registry, the current
 * database structure, the server and database names, and settings. Each property reads the current
 * state when accessed, and Settings creates a new pack on every access.
 */
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Utility;
using DbShell.Core.RazorModels;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.Project
{
	public class TeldaVanRazorTemplate<TModel>:RazorTemplate<TModel>
	{
		public ModuleManager Modules { get { return ModuleManager.Instance; } }
		
		public DatabaseInfo Database {
			get { return DatabaseConnection.CurrentStructure; }
		}

		public string DatabaseName {
			get { return DatabaseConnection.CurrentStored.Database; }
		}

		public string ServerName {
			get { return DatabaseConnection.CurrentStored.Server; }
		}

		public TeldaVanSettingsPack Settings {
			get { return new TeldaVanSettingsPack(); }
		}
	}
}
