/*
 * Update check setting: none, check only, or check and download.
 */
namespace TeldaVan.Core.Utility
{
	public enum CheckNewVersionsEnum
	{
		DontCheck, CheckOnly, CheckAndDownload
	}
}
