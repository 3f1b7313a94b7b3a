/*
 * Holds a macro's name and value as two settable strings, with no change notification and no logic
 * of its own.
 */
using TeldaVan.Core.Settings;
using DbShell.Driver.Common;
using DbShell.Driver.Common.Utility;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Data.Common;
using System.Runtime.CompilerServices;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.ProjectItems;
using Fluent;
using ICSharpCode.AvalonEdit.Folding;
using TeldaVan.Core.ContentModels;
using System.Dynamic;

namespace TeldaVan.Core.ContentModels
{
    public class ShowReplaceMacroDialogModel
    {
        public ShowReplaceMacroDialogModel()
        {
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
