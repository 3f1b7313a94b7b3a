using TeldaVan.Core.ProjectItems;
using System;
using System.IO;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.File
{
    partial class ProjectFile : IDisposable
    {
    }
}
