using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.LocalDb
{
	/// <summary>
	/// Project item for the local database; its Save and Load do nothing.
	/// </summary>
	public class LocalDbProjectItem: ProjectItemBase
	{
		/// <summary>
		/// can be null - in such case it will contain all databases
		/// if set - then it contains a particular database
		/// </summary>
		public string NameComponent;

		public LocalDbProjectItem(DatabaseProject project)
			: base(project)
		{
		}

		/// <summary>
		/// A set NameComponent gives a single-part name; otherwise the base class supplies the
		/// name.
		/// </summary>
		public override object[] GetNameComponents()
		{
			if (NameComponent != null)
				return new object[] { NameComponent };

			return base.GetNameComponents();
		}

		public override string Extension => "locdb";
		public override void Save()
		{
		}

		public override void Load()
		{
		}

		public override AppObject CreateAppObject()
		{
			return new LocalDbAppObject(this);
		}

	}
}
