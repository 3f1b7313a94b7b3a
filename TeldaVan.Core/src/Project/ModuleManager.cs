/*
 * Collects extension objects contributed by module scripts (.dbsh files) into public lists used
 * across the application. Registration clears every list, runs each module file from the program's
 * Modules folder and then from the current project folder, and optionally runs an extra script
 * text. It then raises change notifications and resets dependent caches for highlighters, keywords
 * and connection options. In the Add overloads, an object with an AddonId replaces an earlier one
 * with the same id, so given the load order, a project module can override a program module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Editors;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;
using DbShell.Core.Runtime;
using System.Threading.Tasks;

namespace TeldaVan.Core.Project
{
	public class ModuleManager : ViewModelBase
	{
		public List<SaveTableFormat> SaveTableFormats = new List<SaveTableFormat>();
		public List<ISqlGenerator> SqlGenerators = new List<ISqlGenerator>();
		public List<NewDialogItem> NewDialogItems = new List<NewDialogItem>();
		public List<JobGenerator> JobGenerators = new List<JobGenerator>();
		public List<KeywordSet> KeywordSets = new List<KeywordSet>();
		public List<Highlighter> Highlighters = new List<Highlighter>();
		public List<DatabaseRiskLevel> DatabaseRiskLevels = new List<DatabaseRiskLevel>();

		public static string ProgramDirectory {
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}
		
		public static string BaseModulesPath {
			get { return Path.Combine(ProgramDirectory, "Modules"); }
		}

		/// <summary>
		/// Files run in sorted path order. A replacement keyed by the lowercased full path is used
		/// instead of the file's contents. Scripts that do not parse as a Module are skipped, and
		/// an error in one file goes to logError without stopping the rest.
		/// </summary>
		private void LoadFiles(string directory, Dictionary<string, string> replacements, Action<string> logError)
		{
			if (!Directory.Exists(directory))
				return;
			List<string> files = new List<string>(Directory.GetFiles(directory, "*.dbsh"));
			files.Sort();
			foreach (var file in files) {
				try {
					string content;
					using (StreamReader r = new StreamReader(file)) {
						content = r.ReadToEnd();
					}
					if (replacements != null && replacements.ContainsKey(file.ToLower())) {
						content = replacements[file.ToLower()];
					}
					if (!IsModule(content))
						continue;
						
					ShellRunner runner = new ShellRunner();
					// The file's folder is passed as the script's base directory.
					runner.LoadString(content, Path.GetDirectoryName(file));
					TeldaVanScripting.InitializeContext(runner.Context);
					runner.Run();
				}
				catch (Exception ex) {
					if (logError != null) {
						logError(ex.Message);
					}				
				}
			}
		}

		/// <summary>
		/// The caller cannot await this method. Task.Yield returns control to the caller first, so
		/// registration runs later as a continuation.
		/// </summary>
		public async void RegisterModulesAsync()
		{
			await Task.Yield();
			DoRegisterModules();
			AfterRegisterModules();
		}

		/// <summary>
		/// The extra script runs last, so its additions come after all files. It needs an open
		/// project for its base folder.
		/// </summary>
		private void DoRegisterModules(Dictionary<string, string> replacements= null, string noNamedModule=null, Action<string> logError = null)
		{
			ClearRegistrations();
			LoadFiles(BaseModulesPath, replacements, logError);
			if (DatabaseProject.Instance != null) {
				LoadFiles(DatabaseProject.Instance.ProjectFolder, replacements, logError);
			}
			if (noNamedModule != null && DatabaseProject.Instance != null) {
				try {
					ShellRunner runner = new ShellRunner();
					runner.LoadString(noNamedModule, DatabaseProject.Instance.ProjectFolder);
					TeldaVanScripting.InitializeContext(runner.Context);
					runner.Run();
				}
				catch (Exception ex) {
					if (logError != null) {
						logError(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// The registrations are plain lists, so bound views only see new contents after these
		/// notifications.
		/// </summary>
		private void AfterRegisterModules()
		{
			NotifyChanged("SaveTableFormats");
			NotifyChanged("SqlGenerators");
			NotifyChanged("NewDialogItems");
			NotifyChanged("JobGenerators");
			NotifyChanged("KeywordSets");
			NotifyChanged("Highlighters");
			NotifyChanged("DatabaseRiskLevels");
			HighlighterManager.Instance.ChangedDefinitions();
			TeldaVanKeywordsProvider.ClearKeywords();
			if (DatabaseConnection.Current != null)
				DatabaseConnection.Current.ChangedOptions();
		}

		public void RegisterModules(Dictionary<string, string> replacements= null, string noNamedModule=null, Action<string> logError = null)
		{
			DoRegisterModules(replacements, noNamedModule, logError);
			AfterRegisterModules();
		}

		public void ClearRegistrations()
		{
			SaveTableFormats.Clear();
			SqlGenerators.Clear();
			NewDialogItems.Clear();
			JobGenerators.Clear();
			KeywordSets.Clear();
			Highlighters.Clear();
			DatabaseRiskLevels.Clear();
		}

		/// <summary>
		/// Only parses the text; any parse exception counts as not a module.
		/// </summary>
		public static bool IsModule(string content)
		{
			try {
				return ShellLoader.LoadString(content) is Module;
			}
			catch {
				return false;
			}
		}

		public void Add(SaveTableFormat obj)
		{
			SafeAdd(SaveTableFormats, obj);
		}

		public void Add(ISqlGenerator obj)
		{
			SafeAdd(SqlGenerators, obj);
		}

		public void Add(NewDialogItem obj)
		{
			SafeAdd(NewDialogItems, obj);
		}

		public void Add(JobGenerator obj)
		{
			SafeAdd(JobGenerators, obj);
		}

		public void Add(KeywordSet obj)
		{
			SafeAdd(KeywordSets, obj);
		}

		public void Add(Highlighter obj)
		{
			SafeAdd(Highlighters, obj);
		}
	    public void Add(DatabaseRiskLevel obj)
	    {
            SafeAdd(DatabaseRiskLevels, obj);            
	    }

		/// <summary>
		/// Example: when two highlighters share AddonId "x", the second overwrites the first at the
		/// first one's position. Items with no id are always appended.
		/// </summary>
		private void SafeAdd<T>(List<T> list, T item)
		{
			int n = -1;
			IAddonHolder addon = item as IAddonHolder;
			if (addon != null && addon.AddonId != null)
			{
				n = list.FindIndex(i => {
					IAddonHolder addonHolder = i as IAddonHolder;
					return addonHolder != null && addonHolder.AddonId == addon.AddonId;
				});
			}
			if (n >= 0) {
				list[n] = item;
			}
			else {
				list.Add(item);
			}
		}

		/// <summary>
		/// Shared instance used by the keyword provider and Razor templates.
		/// </summary>
		public static ModuleManager Instance = new ModuleManager();
	}
}
