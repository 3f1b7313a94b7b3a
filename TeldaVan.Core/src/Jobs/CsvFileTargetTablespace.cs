/*
 * Describes CSV output for a data transfer. It owns CsvFileProperties and, for each output file
 * name, builds a DbShell CsvFile carrying those settings plus the tablespace's data format.
 */
using DbShell.Driver.Common.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Core;
using DbShell.Driver.Common;
using System.ComponentModel;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.Utility;


namespace TeldaVan.Core.Jobs
{
    public class CsvFileTargetTablespace : FileTargetTablespaceModel
    {
        public CsvFileTargetTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
            CsvProps = new CsvFileProperties();
            this.CsvProps.PropertyChanged += new PropertyChangedEventHandler(CsvProps_PropertyChanged);
        }

        /// <summary>
        /// Setting edits only mark the transfer modified; no tablespace-change notice is raised
        /// here.
        /// </summary>
        void CsvProps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataTransfer.Modify();
        }

        [XmlSubElem]
        public CsvFileProperties CsvProps { get; private set; }

        public override object Settings
        {
            get
            {
                return CsvProps;
            }
        }
        public override string ToString()
        {
            return "CSV file(s)";
        }

        public override string DialogFilter
        {
            get { return "CSV Files (*.csv)|*.csv"; }
        }

        public override string TypeName
        {
            get { return "CsvTarget"; }
        }

        public override string Extension
        {
            get { return "csv"; }
        }

        public override string InfoText
        {
            get { return "CSV file or directory with CSV files in case of multiple table export"; }
        }

        /// <summary>
        /// The settings are filled before Name is set. DataFormat is passed through
        /// XmlTool.CloneUsingXml rather than assigned, unlike the DBF target, which hands over its
        /// own DataFormat object.
        /// </summary>
        public override ITabularDataTarget CreateDbShelTarget(string fileName)
        {
            CsvFile file = new CsvFile();
            CsvProps.FillCsvFileProps(file);
            file.DataFormat = DbShell.Driver.Common.Utility.XmlTool.CloneUsingXml<DataFormatSettings>(this.DataFormat);
            file.Name = fileName;
            return file;
        }
    }
}
