/*
 * Holds a single string, LayoutFile, and declares no other members.
 */
namespace TeldaVan.Core.Messages
{
    public class SaveWorkspaceLayout
    {
        public string LayoutFile;
    }
}
