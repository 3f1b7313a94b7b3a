using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Editors;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// A named part of the SQL text between a "--#region Name" line and the next "--#endregion"
    /// or "--#region" line. Active regions run before the executed text.
    /// </summary>
    public class SqlRegion
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public int StartLine { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// SQL editor document: runs the whole text, the selection or the current part (the block of
    /// non-blank lines around the caret) against its connection, single database or database list.
    /// </summary>
    public class SqlViewModel : SqlExecutableTransactionViewModel
    {
        public const int MessagesTabIndex = 0;
        public const int ResultsTabIndex = 1;

        static readonly object CurrentPartMarkerTag = new object();
        readonly HashSet<string> _activeRegions = new HashSet<string>();
        bool _onlyCurrentPart = true;
        bool _isServerConnectionMode;
        int _currentTabIndex;
        int _partStartLine;

        public ICommand UseRegionCommand { get; private set; }

        public SqlViewModel()
        {
            UseRegionCommand = new RelayCommand(p => ExecuteRegion(p?.ToString()), p => ExecuteQueryEnabled());
        }

        /// <summary>
        /// When on, only the selection or the caret's block is run; otherwise the whole text.
        /// </summary>
        public bool OnlyCurentPart
        {
            get { return _onlyCurrentPart; }
            set { _onlyCurrentPart = value; NotifyChanged("OnlyCurentPart"); ChangedCurrentPart(); }
        }

        [XmlElem]
        public bool IsServerConnectionMode
        {
            get { return _isServerConnectionMode; }
            set
            {
                _isServerConnectionMode = value;
                NotifyChanged("IsServerConnectionMode");
                NotifyChangedConnectionProperties();
            }
        }

        public override DocumentConnectionMode ConnectionMode
        {
            get
            {
                if (ConnectionModeOverride == null && IsServerConnectionMode)
                    return DocumentConnectionMode.ServerConnection;
                return base.ConnectionMode;
            }
        }

        /// <summary>
        /// 0 is the messages tab, 1 the results tab.
        /// </summary>
        public int CurrentTabIndex
        {
            get { return _currentTabIndex; }
            set { _currentTabIndex = value; NotifyChanged("CurrentTabIndex"); }
        }

        /// <summary>
        /// Parsed from the text on every read, so it always matches the editor.
        /// </summary>
        public List<SqlRegion> Regions
        {
            get
            {
                var res = new List<SqlRegion>();
                SqlRegion current = null;
                var text = new System.Text.StringBuilder();
                int lineIndex = 0;
                foreach (var line in Document.Text.Split('\n'))
                {
                    var trimmed = line.Trim();
                    bool isStart = trimmed.StartsWith("--#region", StringComparison.OrdinalIgnoreCase);
                    if (isStart || trimmed.StartsWith("--#endregion", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current != null)
                        {
                            current.Text = text.ToString();
                            res.Add(current);
                        }
                        current = null;
                        text.Clear();
                        string name = isStart ? trimmed.Substring("--#region".Length).Trim() : "";
                        if (isStart && name.Length > 0)
                            current = new SqlRegion { Name = name, StartLine = lineIndex + 1, IsActive = _activeRegions.Contains(name) };
                    }
                    else if (current != null)
                    {
                        text.Append(line).Append('\n');
                    }
                    lineIndex++;
                }
                if (current != null)
                {
                    current.Text = text.ToString();
                    res.Add(current);
                }
                return res;
            }
        }

        public void SwitchRegion(string name)
        {
            if (!_activeRegions.Remove(name))
                _activeRegions.Add(name);
            NotifyChanged("Regions");
        }

        /// <summary>
        /// Runs the named region alone (without the active regions).
        /// </summary>
        async void ExecuteRegion(string name)
        {
            var region = Regions.FirstOrDefault(r => r.Name == name);
            if (region == null)
                return;
            _partStartLine = region.StartLine;
            await RunItems(new[] { new SqlQueryItem { LogMessage = "Executing region " + region.Name, Sql = region.Text } });
        }

        public bool ExecuteQueryEnabled()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Active regions run first, each as its own item, then the selection, the current part or
        /// the whole text.
        /// </summary>
        public async void ExecuteQuery()
        {
            var items = Regions.Where(r => r.IsActive)
                .Select(r => new SqlQueryItem { LogMessage = "Executing region " + r.Name, Sql = r.Text }).ToList();
            int start, length;
            GetExecutedRange(out start, out length);
            _partStartLine = Document.GetLineByOffset(start).LineNumber - 1;
            items.Add(new SqlQueryItem { Sql = Document.GetText(start, length) });
            await RunItems(items.ToArray());
        }

        async System.Threading.Tasks.Task RunItems(SqlQueryItem[] items)
        {
            Messages.Clear();
            _isError = false;
            await ExecuteQueryCore(items);
            CommandManager.InvalidateRequerySuggested();
            if (_isError)
                GoToMessagesTab();
        }

        /// <summary>
        /// The selection when there is one; with OnlyCurentPart the run of non-blank lines around
        /// the caret; otherwise the whole document.
        /// </summary>
        void GetExecutedRange(out int start, out int length)
        {
            start = 0;
            length = Document.TextLength;
            if (AttachedView == null)
                return;
            if (AttachedView.GetSelectedionLength() > 0)
            {
                start = AttachedView.GetSelectedionStart();
                length = AttachedView.GetSelectedionLength();
                return;
            }
            if (!OnlyCurentPart)
                return;
            int caretLine = Document.GetLineByOffset(Math.Min(AttachedView.GetSelectedionStart(), Document.TextLength)).LineNumber;
            if (IsBlankLine(caretLine))
                return;
            int first = caretLine, last = caretLine;
            while (first > 1 && !IsBlankLine(first - 1)) first--;
            while (last < Document.LineCount && !IsBlankLine(last + 1)) last++;
            start = Document.GetLineByNumber(first).Offset;
            length = Document.GetLineByNumber(last).EndOffset - start;
        }

        bool IsBlankLine(int number)
        {
            return String.IsNullOrWhiteSpace(Document.GetText(Document.GetLineByNumber(number)));
        }

        /// <summary>
        /// Called by the editor when the caret or selection moves: shades the part that Execute
        /// would run.
        /// </summary>
        public void ChangedCurrentPart()
        {
            if (AttachedView == null || AttachedView.MarkerService == null)
                return;
            AttachedView.MarkerService.RemoveAll(m => m.Tag == CurrentPartMarkerTag);
            if (!OnlyCurentPart || AttachedView.GetSelectedionLength() > 0)
                return;
            int start, length;
            GetExecutedRange(out start, out length);
            if (length == 0 || length == Document.TextLength)
                return;
            var marker = AttachedView.MarkerService.Create(start, length);
            marker.BackgroundColor = Color.FromRgb(0xF0, 0xF4, 0xFF);
            marker.Tag = CurrentPartMarkerTag;
        }

        protected override int GetSqlErrorStartLine()
        {
            return _partStartLine + _queryStartLine;
        }

        protected override void OnQueryBatchFinished()
        {
            InvokableAction(() => NotifyChanged("RowsText"));
        }

        protected override void OnFirstResultCreated()
        {
            CurrentTabIndex = ResultsTabIndex;
        }

        protected override void GoToMessagesTab()
        {
            CurrentTabIndex = MessagesTabIndex;
        }

        protected override void AfterLoad()
        {
            base.AfterLoad();
            // Restores the transaction choice stored per file by UseTransactions.
            if (FileName != null && DatabaseProject.Instance != null)
                _useTransactions = DatabaseProject.Instance.KeyValueCache.UseTransactionForDocument[FileName] ?? false;
        }

        protected override DateTime? ExecuteStarted => _executeStarted;

        protected override DateTime? ExecuteFinished => _executeFinished;

        /// <summary>
        /// Unsaved scripts are copied to the project's autosave folder, from which
        /// DatabaseProject.ProcessRecovered restores them after a crash.
        /// </summary>
        public override bool AllowAutoSave => true;

        public override string Extension => "sql";

        public override string GeneratedPrefix => "SQL";

        public override string Image => "/Images/sqlsmall.png";

        protected override string DialogFilter => "SQL file (.sql)|*.sql";

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new SqlScriptProjectItem(DatabaseProject.Instance);
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<SqlScriptProjectItem>();
        }

        public override string GetContentKey(bool includeConnection)
        {
            if (FileName != null)
                return CreateContentKey(includeConnection, "sql", "file", FileName);
            return null;
        }

        public override void AddedToDocuments()
        {
            base.AddedToDocuments();
            IsPrimaryChangeSetClient = true;
            ChangeSetClient = new ChangeSet.ChangeSetClientModel();
        }
    }
}
