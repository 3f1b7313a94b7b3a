/*
 * Backs a quick-search dialog over one database connection. Items is rebuilt on every read from
 * the connection's analysed structure. It filters tables, views, stored procedures, functions and
 * triggers by the search text, and for each kind with matches it emits a group title row followed
 * by one row per object. If the structure has not been analysed yet, the constructor shows a wait
 * message and requests analysis; a later DatabaseStructureLoaded message for the same connection
 * refreshes Items and clears the message. Choosing a row runs the object's default action and
 * broadcasts CloseSearchInDatabase.
 */
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using System.Windows;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// One row of the result list: a group title row carries no AppObject, and an object row's
    /// command runs that object's default action.
    /// </summary>
    public class SearchInDbItem
    {
        public bool IsGroupTitle { get; set; }
        public string Title { get; set; }
        public string Image { get; set; }
        public AppObject AppObject { get; set; }
        public ICommand MainActionCommand { get; private set; }
        public SearchInDbDialogModel Model { get; set; }

        public SearchInDbItem(SearchInDbDialogModel model)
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

    public class SearchInDbDialogModel: ViewModelBase
    {
        /// <summary>
        /// Because this field is static, a newly opened dialog starts with the previous search
        /// text.
        /// </summary>
        static string _searchText;
        DatabaseProjectItem _conn;
        bool _isLoading;
        public ICommand SearchCommand { get; set; }

        public SearchInDbDialogModel(DatabaseProjectItem conn)
        {
            _conn = conn;
            SearchCommand = new RelayCommand((p) =>
            {
                // The command parameter's text becomes the search text, which also raises a change
                // notice for Items.
                SearchText = p.ToString();
            });
            if (!conn.HasAnalysedData)
            {
                SetWaitMessage("Loading database structure...");
                conn.DbConn.RequestAnalysis(false);
            }
            // Registered even when the data is already analysed, so the handler filters out
            // messages for other connections.
            Messenger.Default.Register<DatabaseStructureLoaded>(this, HandleStructureLoaded);
        }

        private void HandleStructureLoaded(DatabaseStructureLoaded obj)
        {
            // Connections are compared by reference.
            if (obj.ProjectItem != _conn)
                return;
            NotifyChanged("Items");
            ClearWaitMessage();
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

        void AddItems(List<SearchInDbItem> res, List<AppObject> collection, string title)
        {
            // Groups with no matches are skipped, so a title never appears without rows.
            if (!collection.Any())
                return;
            res.Add(new SearchInDbItem(this) { Title = title, IsGroupTitle = true });
            foreach (var item in collection)
            {
                res.Add(new SearchInDbItem(this) { Image = item.Image, Title = item.DisplayName, AppObject = item });
            }
        }

        public List<SearchInDbItem> Items
        {
            get
            {
                if (IsLoading)
                    return new List<SearchInDbItem>();
                List<SearchInDbItem> res = new List<SearchInDbItem>();
                var db = _conn.DbConn.Structure;
                // Structure is null until analysis finishes, so the list stays empty meanwhile.
                if (db == null)
                    return res;
                // Tables flagged by TableBackupInfo.HideFromTableList are left out; the other
                // kinds use only the text test. Example: if QuickSearchTest accepts one table and
                // one view, the result is a Tables title, the table row, a Views title, and the
                // view row.
                var tables = db.Tables.Where(x => AppObject.QuickSearchTest(SearchText, x.Name) && !TableBackupInfo.HideFromTableList(x))
                    .Select(x => new TableAppObject(x) { Connection = _conn }).ToList();
                AddItems(res, tables.Cast<AppObject>().ToList(), "Tables");

                var views = db.Views.Where(x => AppObject.QuickSearchTest(SearchText, x.Name))
                    .Select(x => new ViewAppObject(x) { Connection = _conn }).ToList();
                AddItems(res, views.Cast<AppObject>().ToList(), "Views");

                var procs = db.StoredProcedures.Where(x => AppObject.QuickSearchTest(SearchText, x.Name))
                    .Select(x => new StoredProcedureAppObject(x) { Connection = _conn }).ToList();
                AddItems(res, procs.Cast<AppObject>().ToList(), "Stored procedures");

                var functions = db.Functions.Where(x => AppObject.QuickSearchTest(SearchText, x.Name))
                    .Select(x => new FunctionAppObject(x) { Connection = _conn } ).ToList();
                AddItems(res, functions.Cast<AppObject>().ToList(), "Functions");

                var triggers = db.Triggers.Where(x => AppObject.QuickSearchTest(SearchText, x.Name))
                    .Select(x => new TriggerAppObject(x) { Connection = _conn }).ToList();
                AddItems(res, triggers.Cast<AppObject>().ToList(), "Triggers");

                return res;
            }
        }
    }
}
