using System.Collections.Generic;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// Transform dialog of a local table: every value of Column is piped through the external
    /// Program (with Arguments) and replaced by its output.
    /// </summary>
    public class TransformCellDataDialogModel : ViewModelBase
    {
        private string _column;
        private string _program;
        private string _arguments;

        public List<string> AvailableColumns { get; set; }

        public string Column
        {
            get { return _column; }
            set { _column = value; NotifyChanged(nameof(Column)); }
        }

        public string Program
        {
            get { return _program; }
            set { _program = value; NotifyChanged(nameof(Program)); }
        }

        public string Arguments
        {
            get { return _arguments; }
            set { _arguments = value; NotifyChanged(nameof(Arguments)); }
        }

        public override bool IsOkDialogEnabled
        {
            get { return _column != null && !string.IsNullOrEmpty(_program); }
        }
    }
}
