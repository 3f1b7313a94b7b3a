/*
 * Builds menus from objects or explicit path items, with single or multi-selection actions, image,
 * weight and group.
 */
using System;

namespace TeldaVan.Core.Interfaces
{
	public interface IMenuBuilder
	{
		void AddObject(object obj, bool forceImplicitContainer = false);

		void AddItem(
			string path, Action action = null, 
			Action<Object[]> multiAction = null, 
			object baseObject = null, 
			string image = null, 
			int weight = 0, 
			string group = null, 
			float groupWeight = 0);
			
	}
}
