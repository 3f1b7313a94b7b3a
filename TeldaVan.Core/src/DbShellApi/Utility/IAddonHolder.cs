/*
 * Contract for objects carrying a readable and writable addon identifier.
 */
using System;

namespace TeldaVan.Core.DbShellApi.Utility
{
	public interface IAddonHolder
	{
		String AddonId { get; set; }

	}
}
