/*
 * Abstract base for objects backed by a project item; it only hands the item to
 * ContentBasedAppObject, and subclasses cast the inherited _item field back to their own item
 * type.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Utility;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public abstract class FileAppObject : ContentBasedAppObject
	{
		public FileAppObject(ContentBasedProjectItem item)
			: base(item)
		{
		}
	}
}
