/*
 * Lets a dock model be told that a document closed.
 */
namespace TeldaVan.Core.Interfaces
{
	public interface IDockViewModel
	{
		void ClosedDocument(object document);
	}
}
