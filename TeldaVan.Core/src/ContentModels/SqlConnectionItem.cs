/*
 * Groups a DbConnection and a DbTransaction in one object through two public fields that callers
 * set and read directly. The class has no behaviour or checks of its own.
 */
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Sqlite;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Threading;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Core.ContentModels
{
    public class SqlConnectionItem
    {
        public DbConnection Connection;
        /// <summary>
        /// Nothing in this class requires this transaction to belong to Connection, or to be set at
        /// all.
        /// </summary>
        public DbTransaction Transaction;
    }
}
