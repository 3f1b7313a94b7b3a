/*
 * Contract for showing a text document file, with its target name.
 */
namespace TeldaVan.Core.DbShellApi
{
	public interface IShowTextDocumentHandler
	{
		void ShowDocument(string file);
		string Target { get; }
	}
}
