using System;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Asks the window that shows SQL for confirmation to confirm Args.Sql. The receiver sets
    /// Args.Result and calls ReportHandled(true); when nobody handles the message, the SQL does not
    /// run.
    /// </summary>
    public class ConfirmSqlMessage
    {
        public ConfirmSqlMessage(ExecuteSqlEventArgs args, Action<bool> reportHandled)
        {
            Args = args;
            ReportHandled = reportHandled;
        }

        public ExecuteSqlEventArgs Args;

        public Action<bool> ReportHandled;
    }
}
