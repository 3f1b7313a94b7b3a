/*
 * Holds the settings of one SQL Server connection for editing and storage, in one of two modes:
 * separate fields (server, login, password, database, integrated security) or a typed connection
 * string. While SpecifyConnectionString is on, the Server, Login, Password, Database and
 * IntegratedSecurity getters parse the typed string with ExtractConnectionStringValue, while their
 * setters still write only the backing fields. Switching the mode copies values from the fields
 * into the string or back. GenerateConnectionString builds the string that LoadDatabaseNames and
 * CheckConnection open a SqlConnection with. Most setters end in NotifyChangedAll, which raises
 * change notifications for a fixed set of property names at once.
 */
using System;
using System.Collections.Generic;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Data.SqlClient;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Utility.Injecting;
using System.Data.Common;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.SqlServer;
using TeldaVan.Core.Editors;
using TeldaVan.Core.DbShellApi;

namespace TeldaVan.Core.Project
{
    public class StoredConnection : ViewModelBase
    {
		/// <summary>
		/// The Server, Login, Password, Database and IntegratedSecurity getters return these fields
		/// only in field mode; in typed mode they parse _connectionString instead.
		/// </summary>
		string _server;
		string _login;
        string _password;
        string _database;
        bool _integratedSecurity = true;
        bool _specifyConnectionString;
        string _connectionString;
        string _displayName;
        /// <summary>
        /// Starts as "Undefined"; its setter raises no change notification.
        /// </summary>
        string _riskLevel = "Undefined";
        string _linkedServer;
        /// <summary>
        /// Holds one of the PWD_ constants below; new connections default to saving the password
        /// hidden.
        /// </summary>
        int _passwordMode = PWD_SAVE_HIDE;

        /// <summary>
        /// Mode 0 saves the password and puts it into generated strings and PasswordText, mode 1
        /// saves it but masks it, and mode 2 makes the Password getter return null in field mode.
        /// </summary>
        public const int PWD_SAVE_SHOW = 0;
        public const int PWD_SAVE_HIDE = 1;
        public const int PWD_DONT_SAVE = 2;

        public StoredConnection()
        {
            // The dictionary exists from construction, so AssignFrom can clear and refill it.
            Replacements = new Dictionary<string, string>();
        }

        public IDatabaseFactory DatabaseFactory
        {
            get
            {
                // Always the SQL Server factory; LoadDatabaseNames uses it to build the server
                // interface.
                return SqlServerDatabaseFactory.Instance;
            }
        }

        public ReplacementsEditor ReplacementsEditor
        {
            get
            {
                // A new editor is built on every read, each wrapping the same Replacements
                // dictionary.
                return new ReplacementsEditor(Replacements);
            }
        }

        public bool ReplacementsDisallowed
        {
            get
            {
                return !Licensing.HasFeature("conn _replacements");
            }
        }

        [XmlElem]
        public Dictionary<string, string> Replacements { get; set; }

        [XmlElem]
        public bool IntegratedSecurity
        {
            get
            {
                // In typed mode the value comes from the string, and a value set here has no
                // effect until the mode is switched back.
                if (_specifyConnectionString)
                    return IsIntegratedSecurity(_connectionString);

                return _integratedSecurity;
            }
            set
            {
                if (_integratedSecurity != value)
                {
                    _integratedSecurity = value;
                    NotifyChangedAll();
                }
            }
        }

        [XmlElem]
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
                NotifyChangedAll();
            }
        }
        public bool HideDatabaseSelector { get; set; }

        public bool HideConnectionSelector { get; set; }

        public static bool IsIntegratedSecurity(string connectionString)
        {
            // The values SSPI, true and yes, ignoring case, count as integrated security.
            var value = (ExtractConnectionStringValue(connectionString, "Integrated Security") ?? "").Trim().ToUpper();
            // A missing key or a null string gives an empty value and so false.
            return value == "SSPI" || value == "TRUE" || value == "YES";
        }

        [XmlElem]
        public string Server
        {
            get
            {
                // Typed mode tries "Server" first and then "Data Source"; for example "Data
                // Source=srv;Database=db" gives "srv".
                if (_specifyConnectionString)
                    return ExtractConnectionStringValue(_connectionString, "Server", "Data Source");
                return _server;
            }
            set
            {
                if (_server != value)
                {
                    _server = value;
                    NotifyChangedAll();
                }
            }
        }

        /// <summary>
        /// Tries each name in order and returns the first value found, or null. Matching ignores
        /// case, but a key counts only right after the start or a semicolon and right before '=',
        /// so "a=1; Server=x" yields nothing for Server because of the space.
        /// </summary>
        public static string ExtractConnectionStringValue(string connectionString, params string[] names)
        {
            if (connectionString == null) return null;
            foreach (var name in names)
            {
                var match = System.Text.RegularExpressions.Regex.Match(connectionString, string.Format("(^|;){0}=([^;]*)($|;)", name), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Group 2 is the text up to the next semicolon, so "Server=;" gives an empty
                // string rather than null, and spaces inside the value are kept.
                if (match.Success) return match.Groups[2].Value;
            }
            return null;
        }
        
        [XmlElem]
        public string Login
        {
            get
            {
                // Typed mode tries "User ID" first and then "Login".
                if (_specifyConnectionString)
                    return ExtractConnectionStringValue(_connectionString, "User ID", "Login");
                return _login;
            }
            set
            {
                if (_login != value)
                {
                    _login = value;
                    NotifyChangedAll();
                }
            }
        }

        [XmlElem]
        public string RiskLevel
        {
            get
            {
                return _riskLevel;
            }
            set
            {
                _riskLevel = value;
            }
        }

        public List<DatabaseRiskLevel> RiskLevels
        {
            get
            {
                return ModuleManager.Instance.DatabaseRiskLevels;
            }
        }

        public bool RiskLevelEnabled
        {
            get
            {
                return true;
            }
        }

        public string LoginText
        {
            get
            {
                // Windows authentication shows a fixed label instead of the login name.
                if (IntegratedSecurity) return "(Windows)"; else return Login;
            }
        }

        public bool CanSavePassword
        {
            get
            {
                return PasswordMode != PWD_DONT_SAVE;
            }
        }

        [XmlElem(Encrypt = true)]
        public string Password
        {
            get
            {
                // Typed mode takes the password from the string whatever the PasswordMode; in
                // field mode PWD_DONT_SAVE hides the stored value by returning null.
                if (_specifyConnectionString)
                    return ExtractConnectionStringValue(_connectionString, "Password");
                if (!CanSavePassword)
                    return null;
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    NotifyChangedAll();
                }
            }
        }

        [XmlElem]
        public string Database
        {
            get
            {
                // Typed mode tries "Initial Catalog" first and then "Database".
                if (_specifyConnectionString)
                    return ExtractConnectionStringValue(_connectionString, "Initial Catalog", "Database");
                return _database;
            }
            set
            {
                if (_database != value)
                {
                    _database = value;
                    NotifyChangedAll();
                }
            }
        }

        public string UserFriendlyName
        {
            get
            {
                // Example: Database "db", Login "sa" and Server "srv" without integrated security
                // give "db: sa@srv"; with LinkedServer "ls" the first part becomes "db on ls".
                if (IntegratedSecurity)
                    return string.Format("{0}: {1}", DatabaseDisplayName, ServerDisplayName);
                else
                    return string.Format("{0}: {1}@{2}", DatabaseDisplayName, Login, ServerDisplayName);
            }
        }

        public string UserFriendlyNoDbName
        {
            get
            {
                if (IntegratedSecurity)
                    return string.Format("{0}", ServerDisplayName);
                else
                    return string.Format("{0}@{1}", Login, ServerDisplayName);
            }
        }

        public string ServerDisplayName
        {
            get
            {
                // A non-empty DisplayName replaces the server name in both friendly names.
                if (!string.IsNullOrEmpty(DisplayName))
                    return DisplayName;
                return Server;
            }
        }

        public bool SpecifyConnectionString
        {
            get
            {
                return _specifyConnectionString;
            }
            set
            {
                // Returning early means setting the same value again neither regenerates nor
                // copies anything.
                if (_specifyConnectionString == value) return;
                if (value)
                {
                    // Runs before the flag is set, so Server and GenerateConnectionString still
                    // read the fields; the password goes in only in PWD_SAVE_SHOW mode and is
                    // written as "******" otherwise. With an empty Server the previous typed
                    // string is kept.
                    if (!string.IsNullOrEmpty(Server))
                    {
                        _connectionString = GenerateConnectionString(CanShowPassword, true, true);
                    }
                } 
                else
                {
                    // Runs while the flag is still true, so the getters parse the typed string and
                    // their values are copied into the fields; a key missing from the string sets
                    // its field to null, and integrated security to false.
                    if (!string.IsNullOrEmpty(_connectionString))
                    {
                        _database = Database;
                        _server = Server;
                        _login = Login;
                        // In typed mode Password comes straight from the string; a masked
                        // "******" from an earlier switch keeps the stored password.
                        var typedPassword = Password;
                        if (typedPassword != "******")
                            _password = typedPassword;
                        _integratedSecurity = IntegratedSecurity;
                    }
                }

                _specifyConnectionString = value;
                NotifyChangedAll();
            }
        }

        public bool CanShowPassword
        {
            get
            {
                return PasswordMode == PWD_SAVE_SHOW;
            }
        }
        public bool EnabledPasswordField
        {
            get
            {
                // The password box is editable only in field mode, without integrated security and
                // with PWD_SAVE_HIDE.
                return LoginEnabled && PasswordMode == PWD_SAVE_HIDE;
            }
        }

        [XmlElem]
        public string ConnectionString
        {
            get
            {
                // In field mode the value is generated on every read, with the password masked
                // unless PWD_SAVE_SHOW; the setter writes the typed string whichever mode is
                // active.
                if (SpecifyConnectionString)
                    return _connectionString;

                return GenerateConnectionString(CanShowPassword, true, true);
            }
            set
            {
                _connectionString = value;
                NotifyChangedAll();
            }
        }

        [XmlElem]
        public int PasswordMode
        {
            get
            {
                return _passwordMode;
            }
            set
            {
                _passwordMode = value;
                NotifyChangedAll();
            }
        }


        /// <summary>
        /// Raises notifications for these twelve names on each call; names not listed, such as
        /// IntegratedSecurity, PasswordText or UserFriendlyName, get no notification from here.
        /// </summary>
        private void NotifyChangedAll()
        {
            NotifyChanged("ConnectionString");
            NotifyChanged("CanShowPassword");
            NotifyChanged("EnabledPasswordField");
            NotifyChanged("SpecifyConnectionString");
            NotifyChanged("CommonConnectionString");
            NotifyChanged("LoginEnabled");
            NotifyChanged("DisplayName");
            NotifyChanged("Server");
            NotifyChanged("Database");
            NotifyChanged("Password");
            NotifyChanged("Login");
            NotifyChanged("LinkedServer");
        }

        public bool LoginEnabled
        {
            get
            {
                // Login boxes apply only in field mode without Windows authentication.
                return CommonConnectionString && !IntegratedSecurity;
            }
        }

        public bool CommonConnectionString
        {
            get
            {
                return !_specifyConnectionString;
            }
        }

        public string FullConnectionString
        {
            get
            {
                // Unlike ConnectionString, always includes the real password and the database; in
                // typed mode it returns the typed string unchanged.
                return GenerateConnectionString(true, true);
            }
        }

        public string ServerKey
        {
            get
            {
                // Typed connections have no key. Example: Server "srv", Login "sa", Password "pw"
                // and SQL authentication give "srv||sa||pw||False".
                if (SpecifyConnectionString) return null;
                return string.Format("{0}||{1}||{2}||{3}", Server, Login, Password, IntegratedSecurity);
            }
        }

        public string PasswordText
        {
            get
            {
                // Example: a password "abc" in PWD_SAVE_HIDE gives "***"; in field mode with
                // PWD_DONT_SAVE the Password getter returns null, so the text is "n/a".
                if (PasswordMode == PWD_SAVE_SHOW) 
                    return Password;
                if (!string.IsNullOrEmpty(Password))
                    return new string('*', Password.Length);
                return "n/a";
            }
        }

        public bool HideDisplayName { get; set; }
        [XmlElem]
        public string LinkedServer
        {
            get
            {
                return _linkedServer;
            }
            set
            {
                _linkedServer = value;
                NotifyChangedAll();
            }
        }

        public LinkedDatabaseInfo LinkedInfo
        {
            get
            {
                // A new info object is built on every read from the current LinkedServer and
                // Database.
                return new LinkedDatabaseInfo(LinkedServer, Database);
            }
        }

        public string DatabaseDisplayName
        {
            get
            {
                if (LinkedServer != null)
                    return string.Format("{0} on {1}", Database, LinkedServer);
                return Database;
            }
        }

        #region FUNCTIONS

        public string GenerateConnectionString(bool includepwd, bool includedb, bool includeAppSpecific = true)
        {
            // Turns the flag into the current Database or null; null leaves Initial Catalog out.
            return GenerateConnectionString(includepwd, includedb ? Database : null, includeAppSpecific);
        }

        public string GenerateConnectionString(bool includepwd, string dbname, bool includeAppSpecific = true)
        {
            // Typed mode returns the typed string unchanged and ignores all three arguments.
            if (_specifyConnectionString) return _connectionString;

            var res = "";

            if (IntegratedSecurity)
            {
                res = string.Format("Data Source={0};Integrated Security=SSPI", Server);
            }
            else
            {
                res = string.Format("Data Source={0};User ID={1};Password={2}", Server, Login, includepwd ? Password : "******");
            }

            // The catalog is skipped for null, for "---" and whenever LinkedServer is set.
            // Example: Server "srv", integrated security, dbname "db" and app-specific on give
            // "Data Source=srv;Integrated Security=SSPI;Initial
            // Catalog=db;MultipleActiveResultSets=true;Application Name=SDS".
            if (dbname != null && dbname != "---" && LinkedServer == null)
            {
                res += ";Initial Catalog=" + dbname;
            }

            if (includeAppSpecific)
                res += ";MultipleActiveResultSets=true;Application Name=SDS";

            return res;
        }

        public List<string> LoadDatabaseNames(bool catchErrors = true)
        {
            try
            {
                // In typed mode Server is parsed, so a string without a server key also returns an
                // empty list without connecting.
                if (Server == null) return new List<string>();

                // Connects with the real password and no database, then asks the SQL Server
                // interface for the list over this open connection.
                using (SqlConnection cnn = new SqlConnection(GenerateConnectionString(true, false)))
                {
                    cnn.Open();
                    var srv = DatabaseFactory.CreateDatabaseServerInterface();
                    srv.Connection = cnn;
                    return srv.GetDatabaseList();
                }
            }
            catch
            {
                // With catchErrors true any failure, including a failed open, gives an empty list,
                // which looks the same as a server with no databases.
                if (!catchErrors) throw;
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null on success and an error text otherwise; any exception, including a failed
        /// open, comes back as its message rather than escaping.
        /// </summary>
        public string CheckConnection(bool db)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(GenerateConnectionString(true, db)))
                {
                    cnn.Open();
                    // Without db the string carries no catalog, and the connection is moved to
                    // master before the ping.
                    if (!db)
                        cnn.ChangeDatabase("master");
                    using (var cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT 'PING'";
                        // Any result other than the text PING returns the generic failure message.
                        if (cmd.ExecuteScalar().ToString() == "PING")
                            return null;
                        return "Test connection failed";
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void CheckValidity()
        {
            if (string.IsNullOrWhiteSpace(Server))
            {
                // The message carries its own error code as a prefix.
                throw new Exception("DBSH-00102 Server should be filled");
            }
        }


        public void AssignFrom(StoredConnection src)
        {
            // Values are read through src's public getters, so a typed-mode src gives parsed
            // values, a PWD_DONT_SAVE src gives a null password, and _connectionString gets src's
            // generated string, masked unless src is PWD_SAVE_SHOW. This instance keeps its own
            // mode flag, LinkedServer and Hide flags.
            _server = src.Server;
            _database = src.Database;
            _integratedSecurity = src.IntegratedSecurity;
            _login = src.Login;
            _password = src.Password;
            _passwordMode = src.PasswordMode;
            _connectionString = src.ConnectionString;
            _displayName = src.DisplayName;             
            RiskLevel = src.RiskLevel;
            // Clearing first makes the result a copy of src's entries rather than a merge.
            Replacements.Clear();
            foreach (var pair in src.Replacements)
            {
                Replacements.Add(pair.Key, pair.Value);
            }
            NotifyChangedAll();
        }
        #endregion


        /// <summary>
        /// Replaces the value of every Initial Catalog or Database key that directly follows the
        /// start or a semicolon, keeping key text and separators: "Server=a;Database=x" with "G"
        /// becomes "Server=a;Database=G".
        /// </summary>
        public static string ReplaceDatabaseName(string connectionString, string newDatabase)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                connectionString,
                "(^|;)(initial catalog|database)=([^;]*)($|;)",
                m => m.Groups[1].Value + m.Groups[2].Value + "=" + newDatabase + m.Groups[4].Value,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public bool IsTheSameExceptDatabase(StoredConnection other)
        {
            // Connections in different modes never count as the same.
            if (_specifyConnectionString != other.SpecifyConnectionString)
                return false;

            // Typed mode compares whole strings with the database swapped for one placeholder, so
            // any other difference, even in key case or order, makes them differ. Field mode
            // compares only login, authentication, password mode, server and password; Database,
            // LinkedServer and DisplayName are ignored.
            if (_specifyConnectionString)
                return ReplaceDatabaseName(_connectionString, "GenericDatabase") == ReplaceDatabaseName(other.ConnectionString, "GenericDatabase");
            else
                return
                    this.Login == other.Login
                    && this.IntegratedSecurity == other.IntegratedSecurity
                    && this.PasswordMode == other.PasswordMode
                    && this.Server == other.Server
                    && this.Password == other.Password
                    ;
        }

        public bool TestFilled()
        {
            try
            {
                CheckValidity();
                return true;
            }
            catch (Exception ex)
            {
                // Shows the validation message in an error dialog and returns false instead of
                // throwing.
                Dialog.Error(ex.Message);
                return false;
            }
        }
    }
}
