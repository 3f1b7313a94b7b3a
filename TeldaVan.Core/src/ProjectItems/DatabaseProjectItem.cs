/*
 * Describes one database on a configured server within the database project: its settings
 * persisted as XML (risk level, replacements, server item name, linked server and database name)
 * and the values derived from the server item, such as connection strings, display texts and
 * colors. Settings cascade from the server: an "Undefined" risk level takes the server's level,
 * and replacement keys fall back to the server's values. The analysed structure model is cached in
 * a separate ".analysed" file, loaded lazily and written by SaveStructure. Items can be referenced
 * from XML by server, database and linked server, and can be opened in a new process.
 */
using SysProcess=System.Diagnostics.Process;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using static TeldaVan.Core.Project.ModuleManager;
using Microsoft.Win32;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.DbShellApi;

namespace TeldaVan.Core.ProjectItems
{
    public class DatabaseProjectItem : ProjectItemBase
    {
        ConnectionAnalysedData _analysedData;
        ICommand _openConnectionInNewWindowCommand;

        [XmlElem]
        public string RiskLevel
        {
            get { return _riskLevel; }
            set { _riskLevel = value; }
        }

        [XmlElem]
        public Dictionary<string, string> Replacements { get; set; }

        public DatabaseConnection DbConn => DatabaseConnection.GetConnection(this);

        /// <summary>
        /// "Undefined" is the marker that RiskLevelCascaded treats as inherit-from-server.
        /// </summary>
        string _riskLevel = "Undefined";

        public DatabaseProjectItem(Project.DatabaseProject project) :
            base(project)
        {
            Replacements = new Dictionary<string, string>();
        }

        public string RiskLevelCascaded
        {
            get
            {
                if (ServerItem != null && RiskLevel == "Undefined")
                {
                    return ServerItem.Connection.RiskLevel;
                }
                return RiskLevel;
            }
        }


        public ServerProjectItem ServerItem
        {
            get
            {
                // Project items are keyed by lower-cased name, so the lookup lower-cases
                // ServerItemName; a missing key yields null.
                var srv = ServerItemName.ToLowerInvariant();
                if (!Project.Items.ContainsKey(srv))
                {
                    return null;
                }
                return (ServerProjectItem)(object)Project.Items[srv];
            }
        }

        [XmlElem]
        public string ServerItemName { get; set; }
        [XmlElem]
        public string LinkedServerName { get; set; }
        [XmlElem]
        public string DatabaseName { get; set; }

        public override string Extension
        {
            get { return "dbcfg"; }
        }

        public ConnectionAnalysedData AnalysedData
        {
            get
            {
                // The cache file is read at most once per cached instance. An unreadable file
                // leaves an empty model, and a missing file or cache path also produces an empty
                // model, so the getter never returns null.
                if (_analysedData == null && AnalysedFileName != null && File.Exists(AnalysedFileName))
                {
                    _analysedData = new ConnectionAnalysedData();

                    try
                    {
                        XmlTool.LoadProperties(_analysedData, AnalysedFileName);
                    }
                    catch
                    {
                        _analysedData = new ConnectionAnalysedData();
                    }


                }
                if (_analysedData == null)
                {
                    _analysedData = new ConnectionAnalysedData();
                }
                return _analysedData;
            }

            set
            {
                _analysedData = value;
            }
        }

        /// <summary>
        /// True if this database model was already cached by previous usage.
        /// </summary>
        public bool HasAnalysedData => AnalysedFileName != null && File.Exists(AnalysedFileName) || _analysedData?.LastUpdateStructure != null;

        public string UserFriendlyName
        {
            get
            {
                var conn = GetConnection();
                return conn.UserFriendlyName;
            }
        }

        public string Server => ServerItem.Connection.Server;

        public string Database => DatabaseName;

        public string ServerDisplayName => ServerItem.ServerDisplayName;

        public string DatabaseDisplayName
        {
            get
            {
                if (LinkedServerName != null)
                {
                    // A linked database is shown as, for example, "Sales on REMOTE1", and a plain
                    // one by its name alone.
                    return $"{DatabaseName} on {LinkedServerName}";
                }
                else
                {
                    return Database;
                }
            }
        }

        public string Login => ServerItem.Connection.Login;

        public string LoginText => ServerItem.Connection.LoginText;

        public string PasswordText => ServerItem.Connection.PasswordText;

        public string LoginToolTip
        {
            get
            {
                var conn = ServerItem.Connection;
                if (conn.IntegratedSecurity)
                    return "Windows Integrated Security (SSPI)";
                else
                    return conn.Login;
            }
        }

        public bool IsCurrentConnection
        {
            get { return TeldaVan.Core.MainWindow.MainWindowModel.Instance.CurrentConnection == this; }
        }

        public bool IsCurrentServerConnection
        {
            get { return TeldaVan.Core.MainWindow.MainWindowModel.Instance.CurrentConnection?.ServerItem == ServerItem; }
        }

        public bool IsLoaded => DatabaseConnection.IsConnectionLoaded(this);

        public bool IsAnalysed => DatabaseConnection.IsConnectionAnalysed(this);

        public override string ToString()
        {
            return DatabaseDisplayName;
        }

        public string ProviderString => "sqlserver://" + FullConnectionString;

        public override object[] GetNameComponents()
        {
            return new object[] { Path.GetFileNameWithoutExtension(ServerItemName), DatabaseName };
        }

        public ICommand OpenConnectionInNewWindowCommand
        {
            get
            {
                if (_openConnectionInNewWindowCommand == null)
                {
                    _openConnectionInNewWindowCommand = new RelayCommand((p) => OpenConnectionInNewWindow());
                }
                return _openConnectionInNewWindowCommand;
            }
        }

        /// <summary>
        /// ServerName@database or physicalserverName@database (for linked server)
        /// </summary>
        public string ServerKey => ServerItem.Connection.ServerKey;

        public void OpenConnectionInNewWindow()
        {
            // The new process receives the project file plus the connection, database and linked
            // server as quoted arguments. string.Format turns a null escaped value into empty
            // text, so a database without a linked server passes --linkedServer "".
            var param = string.Format(@"--connection ""{0}"" --database ""{1}"" --linkedServer ""{2}""",
                                            EscapeArgument(ServerItemName), EscapeArgument(DatabaseName), EscapeArgument(LinkedServerName));
            // Launches the current executable again, so the new window runs as a separate process
            // that opens the same project.
            SysProcess.Start(System.Environment.ProcessPath, string.Format(@"--project ""{0}"" {1}",
                                            EscapeArgument(DatabaseProject.Instance.FileName), param));
        }

        /// <summary>
        /// Escapes a value for use inside double quotes under the Windows command-line parsing
        /// rules. Backslashes are counted; before a quote they are doubled and one more is added,
        /// before other characters they are kept as they are, and at the end they are doubled
        /// because the caller appends a closing quote. For example, a\"b becomes a\\\"b, C:\dir\
        /// becomes C:\dir\\, and null stays null.
        /// </summary>
        static string EscapeArgument(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        public static int CompareConnections(DatabaseProjectItem a, DatabaseProjectItem b)
        {
            // Orders by server, then database, then login text, each compared ordinally and
            // without case, so it can serve as a Comparison for List.Sort.
            var cmp = string.Compare(a.Server, b.Server, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            cmp = string.Compare(a.Database, b.Database, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            cmp = string.Compare(a.LoginText, b.LoginText, StringComparison.OrdinalIgnoreCase);
            return cmp;
        }

        /// <summary>
        /// An item is on the fly when it has no name or when its lower-cased name is not registered
        /// in the project's items.
        /// </summary>
        public bool IsOnTheFly => NameLower == null || !DatabaseProject.Instance.Items.ContainsKey(NameLower);

        public string AnalysedFileName
        {
            get
            {
                // Unnamed items have no file of their own. Their cache path is built in the
                // project folder from the server item's file name and the lower-cased database
                // name, so server file prod.<ext> with database Sales gives
                // prod_sales.dbcfg.analysed. With CacheOnlyModelsInProject set they get null,
                // which turns off cache loading and saving.
                if (FullPath == null)
                {
                    if (DatabaseProject.Instance.GeneralSettings.CacheOnlyModelsInProject)
                        return null;

                    return Path.Combine(Project.ProjectFolder, $"{Path.GetFileNameWithoutExtension(ServerItem.FullPath)}_{DatabaseName.ToLower()}.dbcfg.analysed");
                }
                else
                {
                    return FullPath + ".analysed";
                }
            }
        }

        public string FullConnectionString
        {
            get
            {
                if (IsLinkedServer)
                {
                    // A linked-server item uses the overload without the database name, while a
                    // local item passes DatabaseName.
                    return ServerItem.Connection.GenerateConnectionString(true, false, true);
                }
                return ServerItem.Connection.GenerateConnectionString(true, DatabaseName, true);
            }
        }

        public TeldaVan.Core.DbShellApi.DatabaseRiskLevel RiskLevelObjectCascaded
        {
            get
            {
                var level = RiskLevelCascaded;
                // Returns null when no configured risk level has the cascaded name, which leaves
                // the rectangle without a color.
                return ModuleManager.Instance.DatabaseRiskLevels.FirstOrDefault(l => l.Name == level);
            }
        }

        public LinkedDatabaseInfo LinkedInfo
        {
            get
            {
                if (IsLinkedServer)
                    return new LinkedDatabaseInfo(LinkedServerName, DatabaseName);
                return null;
            }
        }

        public bool IsLinkedServer
        {
            get
            {
                return LinkedServerName != null;
            }
        }

        string GetRectangleColor(bool allowBlack)
        {
            if (IsOnTheFly)
                return null;
            var srvconn = ServerConnection.Get(ServerItem);
            // Black marks a database that is not linked and whose server connection is OK but does
            // not list it. With allowBlack false this check is skipped and the risk level color is
            // used.
            if (allowBlack && LinkedServerName == null && srvconn.IsOk && !srvconn.Databases.Contains(Database))
                return "Black";
            var rl = RiskLevelObjectCascaded;
            if (rl != null)
                return rl.Color;

            return null;
        }

        /// <summary>
        /// Rectangle color for states tree
        /// </summary>
        public string RectangleColor => GetRectangleColor(true);

        public string RectangleColorNotBlack => GetRectangleColor(false);

        public bool RectangleColorVisible => RectangleColor != null;

        public override void DeleteFiles()
        {
            base.DeleteFiles();
            // The base method deletes the properties file first; the cached model file is then
            // removed if it exists.
            if (File.Exists(AnalysedFileName))
            {
                File.Delete(AnalysedFileName);
            }
        }

        public void SaveStructure()
        {
            // Writes only when a cache path exists and the model has a LastUpdateStructure, so
            // nothing is written for a model that lacks one.
            if (AnalysedData != null && AnalysedFileName != null && AnalysedData.LastUpdateStructure != null)
            {
                XmlTool.SaveProperties(AnalysedData, AnalysedFileName);
            }
        }

        public Project.StoredConnection GetConnection()
        {
            // Builds a fresh StoredConnection: the server settings are copied first, the
            // database-level fields then override them, and Replacements ends up holding only this
            // item's own entries, not the server's.
            var conn = new StoredConnection();
            if (ServerItem != null)
            {
                conn.AssignFrom(ServerItem.Connection);
            }
            conn.LinkedServer = LinkedServerName;
            conn.Database = DatabaseName;
            conn.RiskLevel = RiskLevel;
            conn.Replacements.Clear();
            foreach (var kvp in Replacements)
            {
                conn.Replacements.Add(kvp.Key, kvp.Value);
            }
            return conn;
        }

        public Dictionary<string, string> CascadeReplacements()
        {
            // Server replacements are copied first and database entries overwrite equal keys, so
            // server {A=1, B=2} with database {B=3} gives {A=1, B=3}.
            var ret = new Dictionary<string, string>();
            if (ServerItem != null)
            {
                foreach (var kvp in ServerItem.Connection.Replacements)
                {
                    ret.Add(kvp.Key, kvp.Value);
                }
            }
            foreach (var kvp in Replacements)
            {
                ret[kvp.Key] = kvp.Value;
            }
            return ret;
        }

        /// <summary>
        /// Returns itself if linkedInfo is not linked, item to another database on same server if linkedinfo differs from itself
        /// </summary>
        /// <param name="linkedInfo"></param>
        /// <returns></returns>
        public DatabaseProjectItem GetLinkedConnection(LinkedDatabaseInfo linkedInfo)
        {
            if (linkedInfo == null)
                return this;
            // An explicit database name takes precedence over a linked server when both are set.
            if (linkedInfo.ExplicitDatabaseName != null)
            {
                return Project.GetDatabaseProjectItem(ServerItem, linkedInfo.ExplicitDatabaseName);
            }
            else if (linkedInfo.LinkedServerName != null)
            {
                return Project.GetDatabaseProjectItem(ServerItem, linkedInfo.LinkedServerName, linkedInfo.LinkedDatabaseName);
            }
            else
            {
                return this;
            }
        }

        public void SaveRefToXml(XmlElement xml)
        {
            // The server is stored by its lower-cased name, which matches the key LoadRefFromXml
            // looks up in the project items.
            xml.SetAttribute("Server", ServerItem.NameLower);
            xml.SetAttribute("Database", DatabaseName);
            xml.SetAttribute("LinkedServer", LinkedServerName);
        }

        public static DatabaseProjectItem LoadRefFromXml(XmlElement xml)
        {
            if (xml == null)
                return null;
            var srv = xml.GetAttribute("Server");
            var linked = xml.GetAttribute("LinkedServer");
            var db = xml.GetAttribute("Database");
            if (srv != null && DatabaseProject.Instance.Items.ContainsKey(srv))
            {
                // XmlElement.GetAttribute returns an empty string for a missing attribute, so an
                // absent or empty LinkedServer resolves to a plain database on the server, and an
                // unknown server yields null.
                if (!string.IsNullOrEmpty(linked))
                {
                    return DatabaseProject.Instance.GetDatabaseProjectItem((ServerProjectItem)DatabaseProject.Instance.Items[srv], linked, db);
                }
                else
                {
                    return DatabaseProject.Instance.GetDatabaseProjectItem((ServerProjectItem)DatabaseProject.Instance.Items[srv], db);
                }
            }
            else
            {
                return null;
            }
        }
    }
}
