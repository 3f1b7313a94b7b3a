/*
 * Change set steps: apply, a hook before saving, then save.
 */
namespace TeldaVan.Core.Interfaces
{
	public interface IChangeSetClient
	{
		void ApplyChangeSet();

		void BeforeSaveChangeSet();

		void SaveChangeSet();
	}
}
