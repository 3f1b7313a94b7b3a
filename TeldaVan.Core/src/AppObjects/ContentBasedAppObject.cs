#region Using directives

using System;
using System.IO;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Common base for tree objects backed by a project item file (scripts, diagrams, jobs ...):
	/// the item's file name is the object name, and Rename and Delete act on the project item.
	/// </summary>
	public abstract class ContentBasedAppObject : AppObject
	{
		protected ContentBasedProjectItem _item;

		public ContentBasedAppObject(ContentBasedProjectItem item)
		{
			_item = item;
		}

		/// <summary>
		/// File name of the project item, with its extension, e.g. "orders.cdl".
		/// </summary>
		public string Name
		{
			get { return _item.Name; }
		}

		public override string DisplayName
		{
			get { return Name; }
		}

		/// <summary>
		/// Refreshes the project lists that show items of this kind.
		/// </summary>
		public abstract void ReloadProjectItemsViewModel();

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return QuickSearchTest(text, Name);
		}

		public override bool IsPackageContent
		{
			get { return _item.IsPackageContent; }
		}

		public override AppObjectDeletionMode DeletionMode
		{
			get { return IsPackageContent ? AppObjectDeletionMode.DeleteNotAllowed : AppObjectDeletionMode.DeleteLocalObject; }
		}

		public override void DeleteLocalObject()
		{
			DatabaseProject.Instance.RemoveProjectItem(_item);
			ReloadProjectItemsViewModel();
		}

		/// <summary>
		/// The name is offered without its extension; DoRename adds the extension back.
		/// </summary>
		public override string GetRenameSource()
		{
			return Path.GetFileNameWithoutExtension(Name);
		}

		public override void DoRename(string newName)
		{
			if (RenameProjectItem(_item, newName))
				ReloadProjectItemsViewModel();
		}

		/// <summary>
		/// Renames the item's file, adding the item's extension when the name lacks it. Returns
		/// false when nothing was renamed (empty or unchanged name, or a name already taken).
		/// </summary>
		internal static bool RenameProjectItem(ProjectItemBase item, string newName)
		{
			newName = newName.Trim();
			if (newName == "")
				return false;
			if (!newName.EndsWith("." + item.Extension, StringComparison.OrdinalIgnoreCase))
				newName += "." + item.Extension;
			if (newName == item.Name)
				return false;
			// Items are keyed by the lower-case file name, so a name differing only in case from
			// another item is refused as well.
			var project = DatabaseProject.Instance;
			if (project.Items.ContainsKey(newName.ToLowerInvariant()) && project.Items[newName.ToLowerInvariant()] != item)
			{
				Injecting.Dialog.Error(String.Format("Project item {0} already exists", newName));
				return false;
			}
			item.Rename(newName);
			return true;
		}
	}
}
