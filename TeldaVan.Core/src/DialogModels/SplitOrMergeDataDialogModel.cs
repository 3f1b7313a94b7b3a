using System.Collections.Generic;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// Split dialog of a local table: the column to split and the separator its values are split at.
    /// </summary>
    public class SplitOrMergeDataDialogModel : ViewModelBase
    {
        private string _column;
        private string _separator = ",";

        public List<string> AvailableColumns { get; set; }

        public string Column
        {
            get { return _column; }
            set
            {
                _column = value;
                NotifyChanged(nameof(Column));
                NotifyChanged(nameof(IsValid));
            }
        }

        public string Separator
        {
            get { return _separator; }
            set
            {
                _separator = value;
                NotifyChanged(nameof(Separator));
                NotifyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// Position of Column in AvailableColumns, -1 when none is chosen.
        /// </summary>
        public int ColumnIndex
        {
            get { return AvailableColumns == null || _column == null ? -1 : AvailableColumns.IndexOf(_column); }
        }

        public bool IsValid
        {
            get { return ColumnIndex >= 0 && !string.IsNullOrEmpty(_separator); }
        }

        public override bool IsOkDialogEnabled
        {
            get { return IsValid; }
        }
    }
}
