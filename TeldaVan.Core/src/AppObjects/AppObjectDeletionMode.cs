using System.Linq;

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Says how an app object is removed when the user deletes it.
	/// </summary>
	public enum AppObjectDeletionMode
	{
		/// <summary>
		/// drop item from database (direct sql command)
		/// </summary>
		DropFromDatabase,

		/// <summary>
		/// delete local item item (from tree model or local storage)
		/// </summary>
		DeleteLocalObject,

		/// <summary>
		/// deleting from remote storage not allowed
		/// </summary>
		DeleteNotAllowed
	}
}
