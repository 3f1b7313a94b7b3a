using System.Linq;

namespace TeldaVan.Core.Jobs
{
	/// <summary>
	/// How related entities are handled while importing.
	/// </summary>
	public enum EntityImportMode
	{
		/// <summary>
		/// copy entity always to target (insert command)
		/// </summary>
		Copy,

		/// <summary>
		/// lookup target entity by key, do not copy
		/// </summary>
        Lookup,

		/// <summary>
		/// lookup target entity by key, copy if doesn't exist
		/// </summary>
        ConditionalInsert
 
	}
}
