/*
 * Runs a list of SQL script files against a database chosen through DatabaseChooserModel. Files
 * are added through a multi-select open dialog, and the file list, transaction flag, encoding name
 * and target database are saved and loaded through attribute-driven XML. GenerateDbShell turns
 * these settings into a single DbShell Script command with the target connection, the decoded file
 * encoding and the configured command timeout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;
using DbShell.Driver.Common.Utility;
using System.Xml;
using System.Collections.ObjectModel;
using TeldaVan.Core.Settings;
using DbShell.Common;
using DbShell.Core;

namespace TeldaVan.Core.Jobs
{
    public class ImportSqlDumpStep : JobStep
    {
        bool _useTransaction;
        /// <summary>
        /// Web name of the scripts' text encoding, converted to an Encoding only in
        /// GenerateDbShell.
        /// </summary>
        string _encoding = "utf-8";

        /// <summary>
        /// Paths in the order they were added; AddFiles appends without checking for duplicates.
        /// </summary>
        [XmlCollection(typeof(string))]
        public ObservableCollection<string> Files { get; private set; }

        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        [XmlElem]
        public bool UseTransaction
        {
            get
            {
                return _useTransaction;
            }
            set
            {
                _useTransaction = value;
                NotifyChanged("UseTransaction");
            }
        }

        [XmlElem]
        public string Encoding
        {
            get
            {
                return _encoding;
            }
            set
            {
                _encoding = value;
                NotifyChanged("Encoding");
            }
        }
        public List<string> Encodings
        {
            get { return EncodingTypeConverter.WebNames; }
        }

        public ICommand AddFilesCommand { get; private set; }


        public ImportSqlDumpStep(JobViewModel job)
            : base(job)
        {
            Files = new ObservableCollection<string>();
            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += DatabaseModel_DatabaseChanged;

            AddFilesCommand = new RelayCommand(p => AddFiles());
        }


        /// <summary>
        /// Returns true when the dialog is confirmed, appending each selected path after the
        /// existing ones; on cancel it returns false and leaves the list unchanged.
        /// </summary>
        public bool AddFiles()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "SQL files (*.sql)|*.sql";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                foreach (var f in dlg.FileNames)
                    Files.Add(f);
                return true;
            }
            else
            {
                return false;
            }
        }

        void DatabaseModel_DatabaseChanged()
        {
            // Any change of the target database marks the job modified.
            Job.Modify();
        }


        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            // The file list is copied to an array when the script is generated, so later edits
            // don't affect it.
            var cmd = new Script() { Files = Files.ToArray(), UseTransactions = UseTransaction };
            cmd.Connection = DatabaseModel.GetDbShellConnection();
            cmd.FileEncoding = EncodingTypeConverter.EncodingFromWebName(Encoding);
            // The cast keeps whole seconds only, so a timeout of 90.5 seconds becomes 90.
            cmd.Timeout = (int)ConnectionSettings.Default.CommandTimeout.TotalSeconds;
            return cmd;
        }

        public override string TypeName
        {
            get
            {
                return "ImportSqlDump";
            }
        }

        public override string GetDefaultName()
        {
            return "Import SQL files";
        }

        public override string StepImage
        {
            get { return "/Images/script_import_small.png"; }
        }

        public override void SaveToXml(System.Xml.XmlElement xml)
        {
            base.SaveToXml(xml);
            XmlTool.SaveProperties(this, xml);
        }

        public override void LoadFromXml(System.Xml.XmlElement xml)
        {
            base.LoadFromXml(xml);
            XmlTool.LoadProperties(this, xml);
        }
    }

    
}
