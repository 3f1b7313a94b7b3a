/*
 * Holds a TimeIntervalEditorModel reference in Model; no other members.
 */
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Core.Messages
{
    public class ReloadTimeIntervalDropDown
    {
        public TimeIntervalEditorModel Model;
    }
}
