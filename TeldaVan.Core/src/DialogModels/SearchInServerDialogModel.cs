/*
 * Backs a quick-search dialog over a server connection. On construction it shows a wait message,
 * refreshes the server's database list asynchronously, then clears the message and refreshes
 * Items. Items filters the connection's databases by the search text.
 */
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using System.Windows;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.DialogModels
{
    public class SearchInServerItem
    {
        public bool IsGroupTitle { get; set; }
        public string Title { get; set; }
        public string Image { get; set; }
        public AppObject AppObject { get; set; }
        public ICommand MainActionCommand { get; private set; }
        /// <summary>
        /// Rows keep a database-search model reference and send CloseSearchInDatabase after the
        /// default action, just as the database search rows do.
        /// </summary>
        public SearchInDbDialogModel Model { get; set; }

        public SearchInServerItem(SearchInDbDialogModel model)
        {
            MainActionCommand = new RelayCommand(x => { MainAction(); });
            Model = model;
        }

        void MainAction()
        {
            AppObject.DefaultAction();
            Messenger.Default.Send(new CloseSearchInDatabase() { Model = Model });
        }
    }

    public class SearchInServerDialogModel: ViewModelBase
    {
        /// <summary>
        /// Static and separate from the database dialog's field, so server searches remember their
        /// own last text across instances.
        /// </summary>
        static string _searchText;
        ServerProjectItem _conn;
        bool _isLoading;
        public ICommand SearchCommand { get; set; }

        public SearchInServerDialogModel(ServerProjectItem conn)
        {
            _conn = conn;
            SearchCommand = new RelayCommand((p) =>
            {
                SearchText = p.ToString();
            });
            Initialize();
        }

        /// <summary>
        /// Because this method is async void, the constructor returns before the refresh completes,
        /// and Items read earlier shows the database list as it stood then.
        /// </summary>
        async void Initialize()
        {
            SetWaitMessage("Loading database list...");
            await _conn.SrvConn.RefreshDatabases();
            ClearWaitMessage();
            NotifyChanged("Items");
        }

        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                _searchText = value;
                NotifyChanged("SearchText");
                NotifyChanged("Items");
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyChanged("IsLoading");
                NotifyChanged("Items");
            }
        }

        public List<DatabaseProjectItem> Items
        {
            get
            {
                // Databases are filtered by DatabaseName only, and a new list is built on each
                // read.
                if (IsLoading)
                    return new List<DatabaseProjectItem>();
                return
                    _conn.Databases.Where(x => AppObject.QuickSearchTest(SearchText, x.DatabaseName)).ToList();
            }
        }
    }
}
