/*
 * Holds a single text document view model reference and has no behavior of its own; whatever
 * receives this object decides what to do with it.
 */
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.Interfaces;
using DbShell.Driver.Common;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.GridView;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Core.ContentModels
{
    public class ShowCompletionMessage
    {
        public TextDocumentViewModel Model;
    }
}
