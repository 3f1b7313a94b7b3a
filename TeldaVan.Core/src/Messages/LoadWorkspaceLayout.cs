/*
 * Two plain string fields, LayoutFile and PredefinedLayoutName; nothing else declared.
 */
namespace TeldaVan.Core.Messages
{
    public class LoadWorkspaceLayout
    {
        public string LayoutFile;

        public string PredefinedLayoutName;
    }
}
