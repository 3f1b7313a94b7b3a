/*
 * Parses the text of an AvalonEdit TextDocument as CSV and exposes the result as an InMemoryTable,
 * a column list, a row and column summary and an error message. Changes to the text, the delimiter
 * or the source mode all go through ChangedData. ChangedData parses a snapshot of the text on a
 * worker task and then sets Data, Columns, DataStatsText and ErrorText after the await. Changes
 * that arrive while a parse runs do not start a second parse; they set a flag, and one more parse
 * is queued on the WPF dispatcher at idle priority once the current one ends. The text and source
 * mode can be saved to and loaded from a file as SqlScriptRepeaterData.
 */
using DbShell.Core;
using DbShell.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Jobs;
using ICSharpCode.AvalonEdit.Document;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// One entry per column of the parsed table; SetColumnsDataStats rebuilds the list after every
    /// parse and sets Parent to the owning model.
    /// </summary>
    public class TabularDataEditorColumn
    {
        public TabularDataEditorModel Parent { get; set; }

        public string Name { get; set; }

    }

    public class TabularDataEditorModel : ViewModelBase
    {
        public TextDocument Document { get; private set; }

        public object Parent { get; set; }

        private TabularDataEditorSourceMode _sourceMode;

        private List<TabularDataEditorColumn> _columns;

        public List<TabularDataEditorColumn> Columns
        {
            get { return _columns; }
            set { _columns = value; NotifyChanged("Columns"); }
        }

        private string _csvDelimiter = ",";

        public TabularDataEditorModel()
        {
            Document = new TextDocument();
            // Setting the mode already starts a parse of the still empty document, before the
            // TextChanged handler is attached.
            SourceMode = TabularDataEditorSourceMode.Csv;
            Document.TextChanged += Document_TextChanged;
            Columns = new List<TabularDataEditorColumn>();
        }

        public string CsvDelimiter
        {
            get { return _csvDelimiter; }
            set
            {
                _csvDelimiter = value;
                ChangedData();
            }
        }

        void Document_TextChanged(object sender, EventArgs e)
        {
            ChangedData();
        }


        public InMemoryTable Data;

        bool _loading = false;
        bool _reloadRequested = false;
        string _textData;
        string _errorText;

        /// <summary>
        /// _reloadRequested is cleared first so that a rerun starts with it cleared. While _loading
        /// is true, any number of further calls only set the flag, and they collapse into a single
        /// rerun that reads the latest text.
        /// </summary>
        private async void ChangedData()
        {
            _reloadRequested = false;
            if (_loading)
            {
                _reloadRequested = true;
                return;
            }
            _loading = true;
            // The worker parses this snapshot through GetCsvData rather than reading Document, so
            // text typed during the parse only takes effect in the queued rerun.
            _textData = Document.Text;

            try
            {
                Data = await Task.Run(() =>
                {
                    return GetData();
                });
                SetColumnsDataStats();
                ErrorText = null;
            }
            catch (Exception ex)
            {

                // A parse failure leaves no table: the message goes to ErrorText and the column
                // list and stats are reset to the empty state.
                ErrorText = ex.Message;
                Data = null;
                SetColumnsDataStats();
            }
            _loading = false;
            if (_reloadRequested)
            {
                // ApplicationIdle priority lets pending input be handled before the rerun, so
                // bursts of typing lead to few parses.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(ChangedData));
            }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                NotifyChanged("ErrorText");
                NotifyChanged("IsError");
            }
        }

        public bool IsError
        {
            get { return _errorText != null; }
        }

        private string _dataStatsText;
        public string DataStatsText
        {
            get { return _dataStatsText; }
            set { _dataStatsText = value; NotifyChanged("DataStatsText"); }
        }


        void SetColumnsDataStats()
        {
            if (Data != null)
            {
                Columns = Data.Structure.Columns.Select(x => new TabularDataEditorColumn() { Parent = this, Name = x.Name }).ToList();
                // For a table with 3 columns and 10 rows this gives "Columns: 3, Rows: 10".
                DataStatsText = string.Format("Columns: {0}, Rows: {1}", Data.Structure.ColumnCount, Data.Rows.Count);
            }
            else
            {
                Columns = new List<TabularDataEditorColumn>();
                DataStatsText = "(no data)";
            }
        }

        public InMemoryTable GetData()
        {
            switch (SourceMode)
            {
                case TabularDataEditorSourceMode.Csv:
                    return GetCsvData();
                default:
                    // Any mode other than Csv yields a null table, which ChangedData shows as "(no
                    // data)" with ErrorText cleared.
                    return null;
            }
        }
        private InMemoryTable GetCsvData()
        {
            var csv = new CsvFile();
            csv.Delimiter = CsvFileProperties.GetCsvDelimiter(CsvDelimiter);
            using (var csvReader = csv.CreateBufferCsvReader(new StringReader(_textData)))
            {
                return new InMemoryTable(csvReader.Structure, csvReader);
            }
        }


        public TabularDataEditorSourceMode SourceMode
        {
            get
            {
                return _sourceMode;
            }
            set
            {
                _sourceMode = value;
                NotifyChanged("SourceMode");
                ChangedData();
            }
        }

        public void SaveToFile(string fileName)
        {
            GetRepeaterData().SaveToFile(fileName);
        }

        /// <summary>
        /// Only the document text and the source mode are stored; CsvDelimiter is not part of the
        /// saved data, so a loaded file is parsed with the delimiter currently set.
        /// </summary>
        public SqlScriptRepeaterData GetRepeaterData()
        {
            var data = new SqlScriptRepeaterData();
            data.CsvData = Document.Text;
            data.SourceMode = SourceMode;
            return data;
        }

        public void LoadFromFile(string fileName)
        {
            var data = SqlScriptRepeaterData.LoadFromFile(fileName);
            // The mode is applied before the text, and each assignment requests a parse; if the
            // first parse is still running when the text changes, one more runs at idle.
            SourceMode = data.SourceMode;
            Document.Text = data.CsvData;
        }

    }
}
