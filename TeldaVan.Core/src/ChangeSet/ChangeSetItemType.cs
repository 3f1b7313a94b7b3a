/*
 * Kinds of change a change set item records: update, delete, insert.
 */
namespace TeldaVan.Core.ChangeSet
{
	public enum ChangeSetItemType
	{
		Update,
		Delete,
		Insert
	}
}
