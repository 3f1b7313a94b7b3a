using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// One target table of the flat synchronization page, with its similar source table and key.
    /// </summary>
    public class FlatItemModel : ViewModelBase
    {
        private bool _isChecked;
        private bool _isKey;
        private string _keyText;

        public DataSynchronizationWizardModel Parent { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }

        public bool IsSource
        {
            get { return Source != null; }
        }

        /// <summary>
        /// A primary key text marks the table as keyed.
        /// </summary>
        public string KeyText
        {
            get { return _keyText; }
            set
            {
                _keyText = value;
                NotifyChanged(nameof(KeyText));
                IsKey = !string.IsNullOrEmpty(value);
            }
        }

        public bool IsKey
        {
            get { return _isKey; }
            set
            {
                _isKey = value;
                NotifyChanged(nameof(IsKey));
                Parent?.ChangedFlatState();
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyChanged(nameof(IsChecked));
                Parent?.ChangedFlatState();
            }
        }
    }

    /// <summary>
    /// A source or target table (or source view, without Table) of the related synchronization page.
    /// </summary>
    public class RelatedItemModel : ViewModelBase
    {
        private bool _isChecked;

        public DataSynchronizationWizardModel Parent { get; set; }
        public string Name { get; set; }
        public TableInfo Table { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyChanged(nameof(IsChecked));
                Parent?.ChangedRelatedState();
            }
        }
    }

    /// <summary>
    /// Columns of the checked source tables joined by foreign keys; they share one alias.
    /// </summary>
    public class SourceKeyModel
    {
        public List<ColumnInfo> Columns { get; private set; } = new List<ColumnInfo>();

        /// <summary>
        /// Named after the primary key column of the group (else its first column), e.g. "Customer_Id".
        /// </summary>
        public string KeyAlias
        {
            get
            {
                var col = Columns.FirstOrDefault(x => x.PrimaryKey) ?? Columns.FirstOrDefault();
                if (col == null)
                    return null;
                return col.OwnerTable == null ? col.Name : col.OwnerTable.Name + "_" + col.Name;
            }
        }
    }
}
