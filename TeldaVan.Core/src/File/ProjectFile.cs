/*
 * Makes the partial ProjectFile disposable; Dispose only suppresses finalization for the instance.
 */
using TeldaVan.Core.ProjectItems;
using System;
using System.IO;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.Files
{
    partial class ProjectFile : IDisposable
    {
        public void Dispose() { GC.SuppressFinalize(this); }
    }
}
