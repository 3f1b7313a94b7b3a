/*
 * Backs a visual query designer document that holds an ordered list of named subqueries, one of
 * which is current. Most overrides (Results, Messages, CurrentResultIndex, validity checks, tab
 * switching) forward to the current subquery, so they need CurrentSubquery to be non-null. The
 * commands add, remove, rename, duplicate and wrap subqueries, and each change that goes through
 * marks the document modified via Modify. The document is stored as XML: a "Query" root with one
 * "Subquery" child per subquery, read and written through SetEditorText and GetEditorText.
 * Execution takes the current subquery's SQL, asks for confirmation when the query type is not
 * Select, and passes it to the inherited ExecuteQueryCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using System.Xml;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.AbstractDb;
using System.Timers;
using TeldaVan.Core.Utility;
using System.Windows;
using TeldaVan.Core.Utility.Injecting;
using System.Collections.ObjectModel;
using System.Data;
using TeldaVan.Core.Messages;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignViewModel : SqlExecutableTransactionViewModel
    {
        public ICommand ExecuteQueryCommand { get; private set; }

        public ICommand AddSubqueryCommand { get; private set; }

        public ICommand RemoveSubqueryCommand { get; private set; }

        public ICommand RenameSubqueryCommand { get; private set; }

        public ICommand DuplicateSubqueryCommand { get; private set; }

        public ICommand WrapIntoSubqueryCommand { get; private set; }

        public ObservableCollection<QueryDesignSubqueryModel> Subqueries { get; private set; }

        private QueryDesignSubqueryModel _currentSubquery;


        private bool _availableTablesExpanded;
	    public bool AvailableTablesExpanded
	    {
		    get { return _availableTablesExpanded; }
		    set { _availableTablesExpanded = value; NotifyChanged("AvailableTablesExpanded"); }
	    }
	
        /// <summary>
        /// Null until RefreshAvailableTableList finds a SqliteLocalDatabase. AvailableTablesVisible
        /// is derived from whether this is null, which is why the setter raises a change
        /// notification for both properties.
        /// </summary>
        private List<AppObject> _availableTablesCollection;
        public List<AppObject> AvailableTablesCollection
        {
            get { return _availableTablesCollection; }
            set { _availableTablesCollection = value; NotifyChanged("AvailableTablesCollection"); NotifyChanged("AvailableTablesVisible"); }
        }

        public override string ToolTipText
        {
            get
            {
                // Uses the saved file name, or the generated name when the document has never been
                // saved.
                return StringTool.JoinLines("File " + (FileName ?? GeneratedName), DatabaseToolTipText);
            }
        }

        public bool AvailableTablesVisible
        {
            get
            {
                return AvailableTablesCollection != null;
            }
        }

        /// <summary>
        /// Remove and Rename are disabled while only one subquery exists. Subqueries must be
        /// created before AddSubquery runs, because AddSubquery scans it for free names. That first
        /// call makes "Query 1" the current subquery.
        /// </summary>
        public QueryDesignViewModel()
        {
            ExecuteQueryCommand = new RelayCommand(p => ExecuteQuery(), p => ExecuteQueryEnabled());
            AddSubqueryCommand = new RelayCommand(p => AddSubquery());
            RemoveSubqueryCommand = new RelayCommand(p => RemoveSubquery(), p => Subqueries.Count > 1);
            RenameSubqueryCommand = new RelayCommand(p => RenameSubquery(), p => Subqueries.Count > 1);
            DuplicateSubqueryCommand = new RelayCommand(p => DuplicateSubquery());
            WrapIntoSubqueryCommand = new RelayCommand(p => WrapIntoSubquery());
            Subqueries = new ObservableCollection<QueryDesignSubqueryModel>();
            AddSubquery();
        }

        /// <summary>
        /// The current subquery is captured before AddSubquery, because AddSubquery replaces
        /// CurrentSubquery with the new one. The new, now current, subquery is then given a
        /// reference to the former one.
        /// </summary>
        private void WrapIntoSubquery()
        {
            var formerSubquery = CurrentSubquery;
            var parentSubquery = AddSubquery();
            parentSubquery.AddSubqueryReference(formerSubquery);
        }

        /// <summary>
        /// Copies the current subquery by saving it into a scratch XML document and loading that
        /// into a fresh subquery. The fresh subquery's generated name is remembered and reassigned
        /// after LoadFromXml, so the copy keeps its own unique name.
        /// </summary>
        private void DuplicateSubquery()
        {
            var oldSubquery = CurrentSubquery;
            var newSubquery = AddSubquery();
            var newName = newSubquery.Name;
            var doc = XmlTool.CreateDocument("Query");
            oldSubquery.SaveToXml(doc.DocumentElement);
            newSubquery.LoadFromXml(doc.DocumentElement);
            newSubquery.Name = newName;
            Modify();
        }

        /// <summary>
        /// Returns null when there is no current subquery.
        /// </summary>
        public override ObservableCollection<QueryResultViewModel> Results
        {
            get
            {
                if (CurrentSubquery == null) return null;
                return CurrentSubquery.Results;
            }
        }

        /// <summary>
        /// The duplicate check ignores case and includes the subquery being renamed. For example,
        /// renaming "Query 1" to "query 1" is rejected. Every subquery, including the current one,
        /// gets RenamedSubquery with the old and new names before the current one's Name changes. A
        /// null result from the input box skips the rename.
        /// </summary>
        private void RenameSubquery()
        {
            var newname = Dialog.InputBox("Please input new query name.", CurrentSubquery.Name);

            if (Subqueries.Any(x => string.Compare(x.Name, newname, true) == 0))
            {
                Dialog.Error(string.Format("Name {0} is already used, please choose different", newname));
                return;
            }

            if (newname != null)
            {
                foreach (var subq in Subqueries)
                {
                    subq.RenamedSubquery(CurrentSubquery.Name, newname);
                }
                CurrentSubquery.Name = newname;
                Modify();
            }
        }

        /// <summary>
        /// After removal the first remaining subquery becomes current. The command's enable rule
        /// (more than one subquery) keeps the list from being emptied this way.
        /// </summary>
        private void RemoveSubquery()
        {
            if (!Dialog.Confirm("Really remove subquery " + CurrentSubquery.Name + "?")) return;

            Subqueries.Remove(CurrentSubquery);
            CurrentSubquery = Subqueries.FirstOrDefault();
            Modify();
        }

        /// <summary>
        /// Picks the lowest free "Query N" by exact, case-sensitive comparison. For example, with
        /// "Query 1" and "Query 3" present, the new one is "Query 2". The new subquery becomes
        /// current, and the document is marked modified.
        /// </summary>
        private QueryDesignSubqueryModel AddSubquery()
        {
            int index = 1;
            while (Subqueries.Any(x=>x.Name == "Query " + index)) index++;

            var newQuery = new QueryDesignSubqueryModel(this);
            newQuery.Name = "Query " + index;
            Subqueries.Add(newQuery);
            CurrentSubquery = newQuery;
            Modify();
            return newQuery;
        }


        public bool ExecuteQueryEnabled()
        {
            return !IsBusy;
        }

        public QueryDesignSubqueryModel CurrentSubquery
        {
            get { return _currentSubquery; }
            // CurrentSubqueryIndex is derived from this value, so it is notified too.
            set { _currentSubquery = value; NotifyChanged("CurrentSubquery"); NotifyChanged("CurrentSubqueryIndex"); }
        }

        /// <summary>
        /// The getter returns -1 when the current subquery is null or not in the list. The setter
        /// clears the selection for any negative value. A value at or past Subqueries.Count makes
        /// the collection indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public int CurrentSubqueryIndex
        {
            get
            {
                return Subqueries.IndexOf(CurrentSubquery);
            }
            set
            {
                if(value < 0)
                    CurrentSubquery = null;
                else
                    CurrentSubquery = Subqueries[value];

                NotifyChanged("RowsText");
            }
        }

        /// <summary>
        /// Messages and the inherited _isError flag are reset first, so only this run's errors
        /// count. Invalid queries stop here and show the messages tab. Non-Select queries run only
        /// after the user confirms the generated SQL. After the await, CommandManager is asked to
        /// re-query command states, so ExecuteQueryCommand's IsBusy-based enable state is
        /// re-evaluated. If an error was flagged during execution, the messages tab is shown.
        /// </summary>
        public async void ExecuteQuery()
        {
            Messages.Clear();
            _isError = false;
            if (!CheckQueryValidity())
            {
                GoToMessagesTab();
                return;
            }

            string sql = CurrentSubquery.GetSql(true)?.ToString();

            if (CurrentSubquery.QueryType != QueryDesignType.Select)
            {
                if (!Dialog.ConfirmSql(sql, GetDatabaseConnection()))
                {
                    return;
                }
                GoToMessagesTab();
            }


            await ExecuteQueryCore(new SqlQueryItem[] { new SqlQueryItem() { Sql = sql } });
            CommandManager.InvalidateRequerySuggested();
            if (_isError)
            {
                GoToMessagesTab();
            }
        }

        /// <summary>
        /// Errors found by the current subquery are reported through DispatchLogError.
        /// </summary>
        protected override bool CheckQueryValidity()
        {
            return CurrentSubquery.CheckQueryValidity(DispatchLogError);
        }

        public override string Extension
        {
            get { return "query"; }
        }

        public override string Image
        {
            get { return "/Images/querydesign_small.png"; }
        }

        public override string GeneratedPrefix
        {
            get { return "Query"; }
        }

        /// <summary>
        /// Uses the single database when one is set, otherwise the current script of
        /// DatabaseConnection.
        /// </summary>
        public string GenerateScript(Action<ISqlDumper> func)
        {
            if (SingleDatabase != null)
            {
                return SingleDatabase.GenerateScript(func);
            }
            else
            {
                return DatabaseConnection.GenerateCurrentScript(func);
            }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<QueryDesignProjectItem>();
        }

        protected override string DialogFilter
        {
            get { return "Query designer file (.query)|*.query"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new QueryDesignProjectItem(DatabaseProject.Instance);
        }

        /// <summary>
        /// Serializes every subquery into a "Query" root element and returns the XML as a string.
        /// SetEditorText reads the same shape back.
        /// </summary>
        public override string GetEditorText()
        {
            XmlDocument doc = XmlTool.CreateDocument("Query");
            SaveToXml(doc.DocumentElement);
            using (var strwr = new System.IO.StringWriter())
            {
                doc.Save(strwr);
                return strwr.ToString();
            }
        }

        private void SaveToXml(XmlElement xml)
        {
            foreach (var subquery in Subqueries)
            {
                subquery.SaveToXml(XmlTool.AddChild(xml, "Subquery"));
            }
        }

        public override void SetEditorText(string value)
        {
            // LoadXml throws XmlException on malformed text, in which case the existing subqueries
            // are left untouched.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            LoadFromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Only direct "Subquery" child elements are read, in document order. When there are none,
        /// a fresh "Query 1" is added. Because AddSubquery calls Modify, loading an empty document
        /// marks it modified. Otherwise the first loaded subquery becomes current.
        /// </summary>
        private void LoadFromXml(XmlElement xml)
        {
            Subqueries.Clear();
            foreach (XmlElement xmlsub in xml.SelectNodes("Subquery"))
            {
                var subobj = new QueryDesignSubqueryModel(this);
                subobj.LoadFromXml(xmlsub);
                Subqueries.Add(subobj);
            }
            if (Subqueries.Count == 0)
            {
                AddSubquery();
            }
            else
            {
                CurrentSubquery = Subqueries.FirstOrDefault();
            }
        }

        /// <summary>
        /// Closes every subquery before the base class closes the document.
        /// </summary>
        public override void Close()
        {
            foreach (var subq in Subqueries)
            {
                subq.Close();
            }
            base.Close();
        }

        /// <summary>
        /// Returns null while the document is not attached to a project item.
        /// </summary>
        public override AppObject CreateAppObject()
        {
            if (ProjectItem != null)
            {
                return new QueryDesignAppObject((QueryDesignProjectItem)ProjectItem);
            }
            return null;
        }

        protected override void OnQueryBatchFinished()
        {
        }

        protected override void OnFirstResultCreated()
        {
            CurrentSubquery.SelectedTabIndex = 4;
        }

        protected override void GoToMessagesTab()
        {
            CurrentSubquery.SelectedTabIndex = 5;
        }

        public override ObservableCollection<ExecutableMessageItemModel> Messages
        {
            get
            {
                return CurrentSubquery.Messages;
            }
        }


        /// <summary>
        /// Wraps the text in square brackets as given, for example Orders becomes [Orders].
        /// </summary>
        public static string QuoteIdent(string ident)
        {
            return "[" + ident + "]";
        }


        /// <summary>
        /// After the base handling, every subquery reloads its database-dependent state.
        /// </summary>
        public override void HandleStructureChanged()
        {
            base.HandleStructureChanged();
            ReloadFromDatabase();
        }

        public override void HandleConnectionSwitch()
        {
            base.HandleConnectionSwitch();
            ReloadFromDatabase();
        }

        private void ReloadFromDatabase()
        {
            foreach (var subQuery in Subqueries)
            {
                subQuery.ReloadFromDatabase();
            }
        }

        /// <summary>
        /// Delegates to the current subquery. The setter also raises CurrentResult and RowsText,
        /// since both depend on the selected result.
        /// </summary>
        public override int CurrentResultIndex
        {
            get
            {
                return CurrentSubquery.CurrentResultIndex;
            }
            set
            {
                CurrentSubquery.CurrentResultIndex = value;
                NotifyChanged("CurrentResultIndex");
                NotifyChanged("CurrentResult");
                NotifyChanged("RowsText");
            }
        }

        /// <summary>
        /// Also notifies the current subquery, so bindings to its own RowsText refresh.
        /// </summary>
        protected override void OnChangedRowsText()
        {
            base.OnChangedRowsText();
            CurrentSubquery.NotifyChanged("RowsText");
        }

        /// <summary>
        /// Taken from the first database returned by GetDatabases, or null when there is none.
        /// </summary>
        public DbShell.Driver.Common.Structure.LinkedDatabaseInfo LinkedInfo
        {
            get
            {
                var db = GetDatabases().FirstOrDefault();
                if (db != null) return db.LinkedInfo;
                return null;
            }
        }

        /// <summary>
        /// Unsaved documents have no content key.
        /// </summary>
        public override string GetContentKey(bool includeConnection)
        {
            if (FileName != null)
            {
                return CreateContentKey(includeConnection, "query_design", "file", FileName);
            }
            return null;
        }

        protected override DateTime? ExecuteStarted
        {
            get { return _executeStarted; }
        }


        protected override DateTime? ExecuteFinished
        {
            get { return _executeFinished; }
        }

        /// <summary>
        /// Becoming part of the documents makes this the primary change-set client with a new,
        /// empty change-set model.
        /// </summary>
        public override void AddedToDocuments()
        {
            base.AddedToDocuments();
            IsPrimaryChangeSetClient = true;
            ChangeSetClient = new ChangeSet.ChangeSetClientModel();
        }

        /// <summary>
        /// Re-runs the query with the updated change set, but only when no execution is in
        /// progress.
        /// </summary>
        public override void ReloadDataWithUpdatedChangeSet()
        {
            base.ReloadDataWithUpdatedChangeSet();
            if (ExecuteQueryEnabled())
            {
                ExecuteQuery();
            }
        }

        /// <summary>
        /// Broadcasts the change to every subquery, including the one that changed.
        /// </summary>
        public void ModifiedSubquery(QueryDesignSubqueryModel subquery)
        {
            foreach(var q in Subqueries)
            {
                q.ModifiedSubquery(subquery);
            }
        }

        /// <summary>
        /// Expands the available-tables panel and fills it for the newly set single database.
        /// </summary>
        protected override void DoInitializeSingleDb(DatabaseConnectionBase singleDb)
        {
            base.DoInitializeSingleDb(singleDb);
            AvailableTablesExpanded = true;
            RefreshAvailableTableList();
        }

        /// <summary>
        /// Applies only to a SqliteLocalDatabase; for any other database the collection is left as
        /// it was. The table list is rebuilt from the database structure. If the current subquery
        /// has no tables yet, the first available table is added. For example, tables A and B with
        /// an empty design adds A.
        /// </summary>
        public void RefreshAvailableTableList()
        {
            var db = SingleDatabase as SqliteLocalDatabase;
            if (db == null) return;
            AvailableTablesCollection = db.Structure.Tables.Select(x => new TableAppObject(x)).Cast<AppObject>().ToList();
            if (CurrentSubquery.Tables.Count == 0 && AvailableTablesCollection.Any())
            {
                CurrentSubquery.AddTables(AvailableTablesCollection.Cast<TableAppObject>().Take(1));
            }
        }
    }
}
