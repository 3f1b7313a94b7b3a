/*
 * Shared menu weights; OpenData -10, Edit1 -9 and ExportData -8 stay distinct.
 */
namespace TeldaVan.Core.Utility
{
	public static class MenuWeights
	{
		public const int GenerateGroup = 1;
		public const int BrowserGroup = 2;
		public const int OpenData = -10;
		public const int Edit1 = -9;
		public const int ExportData = -8;
	}
}
