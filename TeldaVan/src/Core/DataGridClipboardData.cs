using System;
using System.Windows;

namespace DbGui.Core.Utility
{
    /// <summary>
    /// The cells copied from a data grid, put on the clipboard beside the text so that a paste into a grid
    /// gets the rows and columns as they were.
    /// </summary>
    [Serializable]
    public class DataGridClipboardData
    {
        /// <summary>
        /// The clipboard format the cells are stored under.
        /// </summary>
        public static readonly DataFormat Format = DataFormats.GetDataFormat("TeldaVan.DataGridClipboardData");

        /// <summary>
        /// The rows, each an array of cell texts (null for a cell left out).
        /// </summary>
        public string[][] Data { get; set; }
    }
}
