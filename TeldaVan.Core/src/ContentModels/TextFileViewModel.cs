using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using Microsoft.Win32;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Common;
using GalaSoft.MvvmLight.Messaging;
using System.Data.Common;

namespace TeldaVan.Core.ContentModels
{
    partial class TextFileViewModel
    {
        /// <summary>
        /// A new project item of type T in the current project, for code that registers a file it
        /// has written (ProjectItem.AddToProject).
        /// </summary>
        public static NewProjectItem<T> CreateNew<T>() where T : ContentBasedProjectItem
        {
            return new NewProjectItem<T> { ProjectItem = (T)System.Activator.CreateInstance(typeof(T), DatabaseProject.Instance) };
        }

        public class NewProjectItem<T> where T : ContentBasedProjectItem
        {
            public T ProjectItem;
        }
    }
}
