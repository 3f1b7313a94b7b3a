/*
 * Describes CSV files as a data transfer source. It owns a CsvFileProperties object and turns each
 * file into a DbShell CsvFile configured from it. It guesses the delimiter when the first file is
 * added. Any edit to the settings both flags the tablespace as changed and marks the data transfer
 * modified.
 */
using System;
using System.Linq;
using DbShell.Driver.Common.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Core;
using DbShell.Driver.Common;
using System.ComponentModel;
using System.IO;
using DbShell.Common;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Jobs
{
    public class CsvFileSourceTablespace : FileSourceTablespaceModel
    {
        [XmlSubElem]
        public CsvFileProperties CsvProps { get; private set; }

        public override string ToString()
        {
            return "CSV file(s)";
        }

        public CsvFileSourceTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
            CsvProps = new CsvFileProperties();
            CsvProps.PropertyChanged += new PropertyChangedEventHandler(CsvProps_PropertyChanged);
        }

        /// <summary>
        /// Passes true to NotifyChangedTablespace, whereas the CSV target only marks the transfer
        /// modified.
        /// </summary>
        void CsvProps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyChangedTablespace(true);
            DataTransfer.Modify();
        }

        public override string DialogFilter
        {
            get { return "CSV files (.csv)|*.csv"; }
        }

        public override string TypeName
        {
            get { return "CsvFileSource"; }
        }

        public override string Summary
        {
            get
            {
                // One file shows its full path. Any other count, zero included, shows a count,
                // e.g. "3 CSV files" or "0 CSV files".
                if (Files.Count == 1)
                    return "CSV file: " + Files[0].FileName;

                return string.Format("{0} CSV files", Files.Count);
            }
        }

        public override string ShortSummary
        {
            get
            {
                // Same rule as Summary, but a single file is shown by name without its directory.
                if (Files.Count == 1)
                    return Path.GetFileName(Files[0].FileName);

                return string.Format("{0} CSV files", Files.Count);
            }
        }

        public override void OnAddedFile()
        {
            base.OnAddedFile();

            // Detection runs only when the added file is the first one, so later files keep
            // whatever delimiter the first gave or the user set.
            if (Files.Count == 1)
            {
                string fileName = Files[0].FileName;
                var csv = new CsvFile { Name = fileName };
                using (var shellContext = TeldaVanScripting.CreateShellContext())
                {
                    char detectedDelimiter = csv.DetectDelimiter(shellContext);
                    // A tab is stored as "(TAB)" so that GetCsvDelimiter maps it back. Any other
                    // character is stored as itself. The assignment raises PropertyChanged, which
                    // marks the transfer modified.
                    if (detectedDelimiter == '\t')
                        CsvProps.Delimiter = "(TAB)";
                    else
                        CsvProps.Delimiter = detectedDelimiter.ToString();
                }
            }
        }

        /// <summary>
        /// Called per file. Each call creates a new CsvFile with the current settings copied in.
        /// </summary>
        public override ITabularDataSource CreateDbShellSource(string fileName)
        {
            var csv = new CsvFile { Name = fileName };
            CsvProps.FillCsvFileProps(csv);
            return csv;
        }

        public override string InfoText
        {
            get { return "One or more CSV files"; }
        }

        public override object Settings
        {
            get
            {
                return CsvProps;
            }
        }

        public override bool SupportsNativeAllFiles
        {
            get { return true; }
        }
    }
}
