using TeldaVan.Core.Completion;
using TeldaVan.Core.FormModels;
using TeldaVan.Core.Resources;
using TeldaVan.Core.Settings;
using DbShell.Driver.Common;
using DbShell.Driver.Common.Engine;
using DbShell.Driver.Common.ExecutorBase;
using DbShell.Driver.Common.ExecutorBase.EventArgs;
using DbShell.Driver.Common.Structs.Connections;
using DbShell.Driver.Common.Utility;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Data.Common;
using System.Runtime.CompilerServices;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Query;
using DbShell.Driver.Common.Utility.Text;
using TeldaVan.Core.ProjectItems;
using Fluent;
using ICSharpCode.AvalonEdit.Folding;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.GridModels;
using DbShell.Driver.Common.CommonDataLayer.Schema;
using DbShell.Driver.Common.Utility.Extensions;
using DbShell.Driver.Common.Utility.Scripter;
using System.Dynamic;

namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Holds a name and value pair for the replace-macro dialog.
    /// </summary>
    public class ShowReplaceMacroDialogModel
    {
        public ShowReplaceMacroDialogModel()
        {
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
