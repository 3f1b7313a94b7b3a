using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using Microsoft.Win32;
using System.Data.Common;
using System.Data.SqlClient;
using DbShell.Core.Utility;
using System.Security.Cryptography;

using DbShell.Driver.Common.Utility;


using TeldaVan.Core.Project;
using System.Collections.Concurrent;

namespace TeldaVan.Core.Project
{
    partial class DatabaseConnection 
    {

        
    }

}
