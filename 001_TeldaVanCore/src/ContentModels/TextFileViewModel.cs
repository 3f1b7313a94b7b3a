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
    }
}
