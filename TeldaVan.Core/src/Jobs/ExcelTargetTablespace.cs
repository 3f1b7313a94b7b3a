/*
 * Writes mappings to Excel .xlsx files, either as sheets of one workbook or one workbook per
 * mapping. In single-file mode the prolog creates the workbook and the epilog closes it, with the
 * step emitting the sheet copies between them; otherwise each mapping carries its own create, copy
 * and close commands.
 */
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.IO;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Jobs;

namespace TeldaVan.Core.Jobs
{
    public class ExcelTargetTablespace : FileTargetTablespaceModel
    {
        public ExcelTargetTablespace(DataTransferStep dataTransfer) : base(dataTransfer)
        {
        }

        public override string TypeName
        {
            get { return "MS Excel"; }
        }

        public override string Extension
        {
            get { return "xlsx"; }
        }

        public override string DialogFilter
        {
            get { return "Excel files (*.xlsx)|*.xlsx"; }
        }

        public override string InfoText
        {
            get { return "MS Excel file or directory with XLSX files in case of multiple table export"; }
        }

        public override string ToString()
        {
            return "MS Excel file(s)";
        }

        public override bool IsAvailablePolymorphicOutput { get { return true; } }

        /// <summary>
        /// Always returns a command, so DataTransferStep never builds its generic CopyTable for
        /// this target, and the column map is applied even outside detailed mode. The sheet is
        /// named after the mapping's output name.
        /// </summary>
        public override IRunnable CreateDbShelTargetCopy(ITabularDataSource source, DataTransferMapping map, JobErrorList errors)
        {
            var cp = new CopyTable();
            cp.Source = source;
            cp.Target = new DbShell.Excel.Sheet {SheetName = map.OutputName};
            cp.ColumnMap = map.CreateColummnMap();
            if (UsePolymorphicSingleFile)
                return cp;

            return new Batch()
            {
                Commands = {
                    new DbShell.Excel.Create {File = GetOutputFileName(map.OutputName), DataFormat = DataFormat},
                    cp,
                    new DbShell.Excel.Close() } };
        }



        /// <summary>
        /// Create follows the base prolog, so the workbook is open before any sheet copy runs.
        /// </summary>
        public override void GenerateDbShellProlog(Batch batch, string fileNameOverride = null)
        {
            base.GenerateDbShellProlog(batch);
            if (UsePolymorphicSingleFile)
                batch.Commands.Add(new DbShell.Excel.Create { File = SingleOutputFile, DataFormat = DataFormat } );

        }

        public override void GenerateDbShellEpilog(Batch batch, string fileNameOverride = null)
        {
            base.GenerateDbShellEpilog(batch);
            if (UsePolymorphicSingleFile)
                batch.Commands.Add(new DbShell.Excel.Close());
        }

    }
}
