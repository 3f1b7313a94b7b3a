/*
 * Project item stored with the "job" extension; its app object is a JobAppObject, which opens the
 * item in the job designer.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.MainWindow;
using System.Windows;
using TeldaVan.Core.Utility;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using DbShell.Driver.Common;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.Jobs
{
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
