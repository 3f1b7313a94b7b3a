/*
 * Objects that add their own menu entries through an IMenuBuilder.
 */
namespace TeldaVan.Core.Interfaces
{
	public interface IExplicitMenuContainer
	{
		void CreateMenu(IMenuBuilder mb);
	}
}
