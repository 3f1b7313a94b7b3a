using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.MainWindow;
using System.Windows;
using TeldaVan.Core.Query;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Favorites;
using TeldaVan.Core.Help;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Search;
using TeldaVan.Core.Completion;
using Microsoft.Win32;
using DbShell.Driver.Common;
using TeldaVan.Core.Dump;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.Jobs
{
    /// <summary>
    /// Project item for files with the "job" extension; its app object opens the designer.
    /// </summary>
    public class JobProjectItem : ContentBasedProjectItem
    {
        public JobProjectItem(DatabaseProject project) : base(project) { }

        public override string Extension
        {
            get { return "job"; }
        }        

        public override AppObject CreateAppObject()
        {
            return new JobAppObject(this);
        }
    }
}
