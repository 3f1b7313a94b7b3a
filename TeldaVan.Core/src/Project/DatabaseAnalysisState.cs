using System.Linq;

namespace TeldaVan.Core.Project
{
	/// <summary>
	/// Stages of loading a database structure; only Ready means the structure is fully up to date.
	/// </summary>
	public enum DatabaseAnalysisState
	{
		NotConnected,               // not rady to connect
		CachedAndWatingForFirstUpdate,  // analysis loaded from disk, but still downloading new data
		FirstFullDownload,          // downloading database structure from empty (full download)
		CheckingForChanges,         // checking for changes in database version (fast)
		DownloadingUpdates,         // downloading updates to database
		Ready,						// database is ready, use it
	}
}
