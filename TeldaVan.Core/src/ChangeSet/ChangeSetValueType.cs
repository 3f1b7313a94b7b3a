/*
 * Value kinds a change set holds, with a separate null kind.
 */
namespace TeldaVan.Core.ChangeSet
{
	public enum ChangeSetValueType
	{
		Text,
		Number,
		Binary,
		Logical,
		Null,
	}
}
