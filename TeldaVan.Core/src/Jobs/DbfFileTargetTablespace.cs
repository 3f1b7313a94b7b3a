/*
 * Describes dBase output for a data transfer. It has no settings object of its own and builds a
 * DbShell DbfFile per output name.
 */
using DbShell.Driver.Common.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Core;
using DbShell.Driver.Common;
using DbShell.Common;
using DbShell.Dbf;

namespace TeldaVan.Core.Jobs
{
    public class DbfFileTargetTablespace : FileTargetTablespaceModel
    {
        public DbfFileTargetTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
        }

        public override string ToString()
        {
            return "DBF file(s)";
        }

        public override string DialogFilter
        {
            get { return "dBase Files (*.dbf)|*.dbf"; }
        }

        public override string TypeName
        {
            get { return "DbfTarget"; }
        }

        /// <summary>
        /// DataFormat is assigned directly, not passed through the XML clone the CSV target makes.
        /// </summary>
        public override ITabularDataTarget CreateDbShelTarget(string fileName)
        {
            DbfFile file = new DbfFile();
            file.Name = fileName;
            file.DataFormat = this.DataFormat;
            return file;
        }

        public override string Extension
        {
            get { return "dbf"; }
        }

        public override string InfoText
        {
            get { return "dBase file or directory with DBF files in case of multiple table export"; }
        }
    }
}
