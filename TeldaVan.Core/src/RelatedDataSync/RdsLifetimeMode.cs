/*
 * Row lifetime policies: default, simple, mark-deleted, or history-keeping.
 */
namespace TeldaVan.Core.RelatedDataSync
{
	public enum RdsLifetimeMode
	{
		Default,
		Simple,
		MarkDelete,
		KeepHistory
	}
}
