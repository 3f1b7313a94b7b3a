using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Select database tab (after project has been opened, tell MainWindow to show it)
    /// </summary>
    public class SelectDatabaseTab
    { 
    }
}
