/*
 * Holds a choice between the current connection and an explicitly chosen database, saves that
 * choice to XML and turns it into connection strings. Style decides which one applies: Connection,
 * GenerateConnectionString and GetDbShellConnection branch on IsCurrentDatabase and
 * IsChooseDatabase. SelectedDatabase is kept even while it is unused. Changes to the selection or
 * to the style raise DatabaseChanged.
 */
using System;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class DatabaseChooserModel : ViewModelBase, IExplicitXmlPersistent
    {
        public enum DatabaseStyle
        {
            Current = 0,
            Choose = 1,
        }

        public ICommand ChangeDatabaseCommand { get; private set; }
        DatabaseStyle _databaseStyle;
        DatabaseProjectItem _selectedDatabase;

        /// <summary>
        /// Setting it always raises the notification and DatabaseChanged, even when the value is
        /// the same, and leaves Style unchanged.
        /// </summary>
        public DatabaseProjectItem SelectedDatabase
        {
            get { return _selectedDatabase; }
            set 
            {
                _selectedDatabase = value;
                NotifyChanged("SelectedDatabase");
                if (DatabaseChanged != null)
                {
                    DatabaseChanged();
                }
            }
        }

        public event Action DatabaseChanged;

        public DatabaseChooserModel()
        {
            SelectedDatabase = DatabaseConnection.CurrentItem;
            ChangeDatabaseCommand = new RelayCommand(p => ChangeDatabase());
        }

        /// <summary>
        /// The dialog starts at the effective connection. On confirmation the result is stored and
        /// the style becomes Choose, so DatabaseChanged fires twice.
        /// </summary>
        void ChangeDatabase()
        {
            var model = new ChooseDatabaseDialogModel(Connection);
            if (Injecting.Dialog.ChooseDatabase(model))
            {
                SelectedDatabase = model.SelectedDatabase;
                IsChooseDatabase = true;
            }
        }

        public DatabaseStyle Style
        {
            get
            {
                return _databaseStyle;
            }
            // Unlike the Is* setters, this setter raises no notifications and no DatabaseChanged.
            set
            {
                _databaseStyle = value;
            }
        }

        public bool IsCurrentDatabase
        {
            get
            {
                return _databaseStyle == DatabaseStyle.Current;
            }
            // The assigned value is ignored: any assignment, even false, selects Current;
            // IsChooseDatabase works the same way for Choose.
            set
            {
                _databaseStyle = DatabaseStyle.Current;
                ChangedStyle();
            }
        }

        public bool IsChooseDatabase
        {
            get
            {
                return _databaseStyle == DatabaseStyle.Choose;
            }
            set
            {
                _databaseStyle = DatabaseStyle.Choose;
                ChangedStyle();
            }
        }

        void ChangedStyle()
        {
            NotifyChanged("IsConnectionString");
            NotifyChanged("IsChooseDatabase");
            NotifyChanged("IsCurrentDatabase");
            if (DatabaseChanged != null)
            {
                DatabaseChanged();
            }
        }

        public DatabaseProjectItem Connection
        {
            get 
            {
                return
                    IsCurrentDatabase ? DatabaseConnection.CurrentItem :
                    IsChooseDatabase ? SelectedDatabase :
                    null;
            }
        }

        /// <summary>
        /// Current style uses the stored current connection. Choose style uses the chosen
        /// database's server connection with its database name. Example: Choose style with no
        /// SelectedDatabase matches neither branch and returns "".
        /// </summary>
        public string GenerateConnectionString(bool includepwd)
        {
            if (IsCurrentDatabase)
            {
                return DatabaseConnection.CurrentStored.GenerateConnectionString(includepwd, true, true);
            }
            if (IsChooseDatabase && SelectedDatabase != null)
            {
                return SelectedDatabase.ServerItem.Connection.GenerateConnectionString(includepwd, SelectedDatabase.DatabaseName, true);
            }
            return "";
        }

        public void SaveToXml(XmlElement xml)
        {
            xml.SetAttribute("Style", Style.ToString());
            // The database reference is written only in Choose style with a selection; LoadFromXml
            // reads it back in the same case.
            if (IsChooseDatabase && SelectedDatabase != null)
            {
                SelectedDatabase.SaveRefToXml(xml);
            }
        }

        public void LoadFromXml(XmlElement xml)
        {
            // Style is assigned directly, so no notifications are raised; Style text that is not a
            // member name makes Enum.Parse throw.
            Style = (DatabaseStyle)Enum.Parse(typeof(DatabaseStyle), xml.GetAttribute("Style"));
            if (IsChooseDatabase)
            {
                SelectedDatabase = DatabaseProjectItem.LoadRefFromXml(xml);
            }
        }

        public string GetProviderConnectionString()
        {
            // Always uses the sqlserver provider and includes the password.
            return new DbShell.Core.ConnectionProvider("sqlserver", GenerateConnectionString(true)).ProviderString;
        }

        public string GetDbShellConnection()
        {
            // Returns null in Current style; in Choose style the string may still be empty when
            // nothing is selected.
            if (IsChooseDatabase)
            {
                return GetProviderConnectionString();
            }
            return null;
        }

        public void SetConnection(DatabaseConnection connection)
        {
            SetConnection(connection.Item);
        }

        /// <summary>
        /// With allowCurrent false, even the current connection is stored as an explicit choice.
        /// The style is switched before the selection, so DatabaseChanged fires once for each.
        /// </summary>
        public void SetConnection(DatabaseProjectItem connection, bool allowCurrent=true)
        {
            if (allowCurrent && connection.IsCurrentConnection)
            {
                IsCurrentDatabase = true;
            }
            else
            {
                IsChooseDatabase = true;
                SelectedDatabase = connection;
            }
        }

        public DbShell.Driver.Common.Structure.NormalizedDatabaseConnectionInfo GetNormalizedConnectionInfo()
        {
            // LinkedInfo comes from the effective connection and is null when none applies.
            return new DbShell.Driver.Common.Structure.NormalizedDatabaseConnectionInfo(new DbShell.Driver.Common.Structure.DatabaseConnectionInfoHolder()
            {
                 ConnectionString=GetProviderConnectionString(),
                 LinkedInfo = Connection != null ? Connection.LinkedInfo : null
            });
        }
    }
}
