/*
 * Turns a set of selected grid cell addresses into rows and aligned columns for copying. The
 * constructor groups the cells by row wrapper and gives each cell a header slot in Columns. It
 * pads CellsAligned with nulls so every row has one entry per header, and sorts the rows by
 * RowIndex. The copy methods then write Columns and CellsAligned out as tab-separated text, CSV or
 * HTML.
 */
using TeldaVan.Core.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.DataSet.DataSetModels;
using FastWpfGrid;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using DbShell.Html;
using DbShell.Driver.Common.CommonDataLayer.CsvReading;
using System.IO;
using DbShell.Excel;

namespace TeldaVan.Core.GridView
{
    public class CdlSelectedCollection
    {
        /// <summary>
        /// Selected rows, sorted by row index after construction.
        /// </summary>
        public List<RowItem> Rows;
        /// <summary>
        /// All selected cells, in column-sorted address order.
        /// </summary>
        public List<CdlCellWrapper> Cells;
        public List<FastGridCellAddress> CellAddresses;

        public List<CdlRowWrapper> CdlRows { get { return Rows.Select(r => r.Row).ToList(); } }
        /// <summary>
        /// Header text of each output column; each row fills these through CellsAligned.
        /// </summary>
        public List<string> Columns = new List<string>();

        public CdlSelectedCollection()
        {
            Rows = new List<RowItem>();
            Cells = new List<CdlCellWrapper>();
        }

        public class RowItem
        {
            public CdlRowWrapper Row;
            public List<CdlCellWrapper> Cells = new List<CdlCellWrapper>();
            /// <summary>
            /// One slot for each entry of Columns, null where this row has no selected cell.
            /// </summary>
            public List<CdlCellWrapper> CellsAligned = new List<CdlCellWrapper>();
        }

        /// <summary>
        /// Every address needs both a Row and a Column value, since Value is read on each.
        /// </summary>
        public CdlSelectedCollection(HashSet<FastGridCellAddress> selectedCells, TableDataViewModelBase model)
        {
            Dictionary<CdlRowWrapper, RowItem> rowsDict = new Dictionary<CdlRowWrapper, RowItem>();
            Cells = new List<CdlCellWrapper>();
            CellAddresses = selectedCells.ToList();

            // Maps each selected column index to itself, so sorting and lookups use the grid
            // column index.
            Dictionary<int, int> indexColumnMap = new Dictionary<int, int>();
            foreach (var address in CellAddresses)
            {
                if (!indexColumnMap.ContainsKey(address.Column.Value))
                    indexColumnMap[address.Column.Value] = address.Column.Value;
            }

            // Sorting by column makes headers get added in column order.
            CellAddresses.SortByKey(c => indexColumnMap[c.Column.Value]);

            foreach (var address in CellAddresses)
            {
                CdlRowWrapper rowWrapper = model.GetRow(address.Row.Value, true);
                // Rows without a wrapper or without loaded data are skipped.
                if (rowWrapper == null || rowWrapper.Row == null)
                    continue;

                string columnName = null;
                if (model.Display != null)
                {
                    if (indexColumnMap[address.Column.Value] < model.Display.Columns.Count)
                    {
                        columnName = model.Display.Columns[indexColumnMap[address.Column.Value]].HeaderText;

                    }
                }
                // This fallback is used when the model has no display or the index is past its
                // column count. For example, index 3 gives "Column 3".
                if (columnName == null)
                {
                    columnName = "Column " + indexColumnMap[address.Column.Value];
                }
                if (!rowsDict.ContainsKey(rowWrapper))
                {
                    rowsDict[rowWrapper] = new RowItem() { Row = rowWrapper };
                }
                RowItem rowItem = rowsDict[rowWrapper];
                // Searches headers from this row's next slot onward, so a row never places a cell
                // before one it already has. Example: cells at (row 0, col 1), (row 0, col 3) and
                // (row 1, col 3) create two headers; row 0 fills both slots, and row 1 becomes
                // null followed by its cell.
                int columnIndex = Columns.FindIndex(rowItem.CellsAligned.Count, c => c == columnName);
                if (columnIndex < 0)
                {
                    Columns.Add(columnName);
                    columnIndex = Columns.Count - 1;
                }
                CdlCellWrapper cellWrapper = rowWrapper.Cells[indexColumnMap[address.Column.Value]];
                rowItem.Cells.Add(cellWrapper);
                Cells.Add(cellWrapper);
                // Pads skipped slots with null so each cell lines up with its header.
                while (rowItem.CellsAligned.Count < columnIndex)
                    rowItem.CellsAligned.Add(null);
                rowItem.CellsAligned.Add(cellWrapper);
            }


            Rows = rowsDict.Values.ToList();
            // Row order follows RowIndex, not selection order.
            Rows.SortByKey(x => x.Row.RowIndex);

            foreach (var rowItem in Rows)
            {
                // Fills trailing slots so every row has exactly Columns.Count entries.
                while (rowItem.CellsAligned.Count < Columns.Count)
                    rowItem.CellsAligned.Add(null);
            }
        }

        public bool Empty
        {
            get
            {
                return Cells.Count == 0;
            }
        }

        public void CopyToClipboard(bool includeHeaders = false)
        {
            StringBuilder sb = new StringBuilder();
            // Becomes true once any line has been written, so CRLF goes between lines but not
            // before the first.
            bool firstLine = false;
            if (includeHeaders)
            {
                firstLine = true;
                bool needComma = false;
                foreach (var col in Columns)
                {
                    if (needComma)
                        sb.Append("\t");
                    sb.Append(col);
                    needComma = true;
                }
            }
            foreach (var row in Rows)
            {
                if (firstLine)
                    sb.Append("\r\n");
                firstLine = true;

                // Becomes true once a cell has been written, so a tab goes before every cell but
                // the first; null slots copy as empty text.
                bool first = false;
                foreach (var cell in row.CellsAligned)
                {
                    if (first)
                        sb.Append("\t");
                    sb.Append(cell == null ? "" : cell.ClipboardText);
                    first = true;
                }
            }
            GuiTool.CopyToClipboard(sb.ToString());
        }

        /// <summary>
        /// Only the first character of delimiter is used, so it must not be empty. Every field is
        /// quoted, and the header row is written first.
        /// </summary>
        public void CopyToClipboardAsCsv(string delimiter)
        {
            StringWriter sw = new StringWriter();
            var writer = new CsvWriter(
                sw, 
                delimiter[0], // columnDelimiter, 
                '"', // quote, 
                '\\', // escape, 
                '#', // comment, 
                CsvQuotingMode.ForcedForAll, // quoting, 
                "\r\n", // newRowString, 
                DatabaseProject.Instance.DataFormatSettings); 
            
            writer.WriteRow(Columns);
            foreach (var row in Rows)
            {
                writer.WriteRow(row.CellsAligned.Select(x => x == null ? "" : x.ClipboardText));
            }
            GuiTool.CopyToClipboard(sw.ToString());
        }

        public void CopyToClipboardAsHtml()
        {
            StringWriter sw = new StringWriter();
            // Columns become the table header; each row writes its aligned cells, with empty text
            // for null slots.
            var writer = new HtmlWriter(sw, Columns);
            foreach (var row in Rows)
            {
                writer.Write(row.CellsAligned.Select(x => x == null ? "" : x.ClipboardText));
            }

            GuiTool.CopyHtmlToClipboard(sw.ToString());
        }

    }
}
