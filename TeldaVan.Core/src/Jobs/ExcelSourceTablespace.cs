/*
 * Describes .xlsx workbooks as a data transfer source in which each worksheet becomes a separate
 * tablespace item. Workbooks are not opened per table. The prolog adds an Open command per file
 * under the connection name "excel:" plus its path, each Sheet source refers to that name, and the
 * epilog closes the same names, so all three must build the name identically. AnalyseInputFile
 * reads sheet names and structures when files are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Core.Utility;
using DbShell.Driver.Common;
using DbShell.Excel;
using DbShell.Core;
using DbShell.Driver.Sqlite;
using DbShell.Common;
using System.IO;
using DbShell.Excel.ExcelModels;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Jobs
{
    public class ExcelSourceTablespace : FileSourceTablespaceModel
    {
        public override string ToString()
        {
            return "MS Excel file(s)";
        }

        public ExcelSourceTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
        }

        public override string DialogFilter
        {
            get { return "Excel files (.xlsx)|*.xlsx"; }
        }

        public override string TypeName
        {
            get { return "ExcelFileSource"; }
        }

        public override string Summary
        {
            get
            {
                if (Files.Count == 1)
                    return "Excel file: " + Files[0].FileName;

                return string.Format("{0} Excel files", Files.Count);
            }
        }

        public override string ShortSummary
        {
            get
            {
                if (Files.Count == 1)
                    return Path.GetFileName(Files[0].FileName);

                return string.Format("{0} Excel files", Files.Count);
            }
        }

        public override void GenerateDbShellProlog(Batch batch, string fileNameOverride = null)
        {
            // The base prolog always gets null; the override is applied only to the File of each
            // Open below.
            base.GenerateDbShellProlog(batch, null);
            foreach (var file in Files)
            {
                var cmds = batch.Commands;
                // With an override, every file's Open points at the same override path while
                // keeping its own "excel:" name.
                cmds.Add(new Open { Name = "excel:" + file.FileName, File = fileNameOverride ?? file.FileName, DataFormat = this.DataFormat });
            }
        }

        public override void GenerateDbShellEpilog(Batch batch, string fileNameOverride = null)
        {
            base.GenerateDbShellEpilog(batch, null);

            foreach (var file in Files)
            {
                var cmds = batch.Commands;
                // Closes by the same names the prolog opened, one per file.
                cmds.Add(new Close { Name = "excel:" + file.FileName });
            }
        }

        /// <summary>
        /// Opens the workbook only to list its sheets. For example, sheets "Jan" and "Feb" of an
        /// item named "data.xlsx" give items "data.xlsx/Jan" and "data.xlsx/Feb". The model is
        /// closed in finally even when reading a sheet throws.
        /// </summary>
        public override List<TablespaceItem> AnalyseInputFile(FileSourceItem item)
        {
            List<TablespaceItem> list = new List<TablespaceItem>();
            ExcelModel model = ExcelModel.OpenFile(item.FileName);
            try
            {
                foreach (string sheet in model.GetSheetNames())
                {
                    list.Add(new TablespaceItem(DataTransfer)
                    {
                        Name = item.Name + "/" + sheet,
                        SimpleName = sheet,
                        Image = "/Images/filesmall.png",
                        SourceItem = item,
                        Structure = model.GetSheetStructure(sheet)
                    });
                }
            }
            finally
            {
                model.Close();
            }
            return list;
        }

        /// <summary>
        /// Needs the prolog's Open for this item's workbook to have run. fileNameOverride is not
        /// used here because the file path was fixed at Open.
        /// </summary>
        public override ITabularDataSource CreateDbShellSource(TablespaceItem item, string fileNameOverride = null)
        {
            return new Sheet
            {
                Name = "excel:" + item.SourceItem.FileName,
                SheetName = item.SimpleName,
            };
        }

        public override string InfoText
        {
            get { return "One or more MS Excel files"; }
        }
    }
}
