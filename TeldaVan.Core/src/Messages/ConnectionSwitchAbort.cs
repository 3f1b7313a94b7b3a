using System;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Aborted switching of database connection
    /// </summary>
    public class ConnectionSwitchAbort : Exception
    {
    }
}
