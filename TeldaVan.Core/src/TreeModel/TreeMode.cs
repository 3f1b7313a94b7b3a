/*
 * Tree view modes: full tree, connection choosers, or view collection.
 */
namespace TeldaVan.Core.TreeModel
{
	public enum TreeMode
	{
		FullTree,
		ChooseMultipleConnections,
		ChooseSingleConnection,
		ViewCollection
	}
}
