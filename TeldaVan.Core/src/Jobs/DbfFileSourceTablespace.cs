/*
 * Describes dBase files as a data transfer source, in the same shape as the CSV source. It has a
 * DbfFileProperties settings object, and edits to it flag the tablespace changed and the transfer
 * modified. It builds one DbShell DbfFile per input file. Unlike the CSV source, it does no
 * detection when a file is added.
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
using DbShell.Dbf;

namespace TeldaVan.Core.Jobs
{
    public class DbfFileSourceTablespace : FileSourceTablespaceModel
    {
        [XmlSubElem]
        public DbfFileProperties DbfProps { get; private set; }

        public override string ToString()
        {
            return "DBF file(s)";
        }

        public DbfFileSourceTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
            DbfProps = new DbfFileProperties();
            DbfProps.PropertyChanged += new PropertyChangedEventHandler(DbfProps_PropertyChanged);
        }

        void DbfProps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyChangedTablespace(true);
            DataTransfer.Modify();
        }

        public override string DialogFilter
        {
            get { return "dBase files (.dbf)|*.dbf"; }
        }

        public override string TypeName
        {
            get { return "DbfFileSource"; }
        }

        public override string Summary
        {
            get
            {
                // One file shows its full path. Any other count, zero included, shows "N DBF
                // files".
                if (Files.Count == 1)
                    return "DBF file: " + Files[0].FileName;

                return string.Format("{0} DBF files", Files.Count);
            }
        }

        public override string ShortSummary
        {
            get
            {
                // For a single file, only the file name part is shown.
                if (Files.Count == 1)
                    return Path.GetFileName(Files[0].FileName);

                return string.Format("{0} DBF files", Files.Count);
            }
        }

        /// <summary>
        /// A new DbfFile per call, named by the given path and configured from the current
        /// DbfProps.
        /// </summary>
        public override ITabularDataSource CreateDbShellSource(string fileName)
        {
            DbfFile file = new DbfFile();
            file.Name = fileName;
            DbfProps.FillDbfFileProps(file);
            return file;
        }

        public override string InfoText
        {
            get { return "One or more dBase (DBF) files"; }
        }

        public override object Settings
        {
            get
            {
                return DbfProps;
            }
        }

        public override bool SupportsNativeAllFiles
        {
            get { return true; }
        }
    }
}
