/*
 * Represents one column in the restore-from-backup dialog. Primary-key columns start unchecked and
 * their check box is disabled, while all other columns start checked. Changing the check raises
 * its own notice and makes the owning dialog regenerate its SQL preview, which adds or drops the
 * column from the UPDATE.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.AbstractDb;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.DialogModels
{
    public class RestoreColumnModel: ViewModelBase
    {
        RestoreTableBackupDialogModel _model;
        bool _isChecked = false;

        public RestoreColumnModel(RestoreTableBackupDialogModel model, string name, bool isPrimaryKey)
        {
            _model = model;
            Name = name;
            // Key columns appear in the join condition rather than the SET list, so they start
            // unchecked.
            _isChecked = !isPrimaryKey;
            IsPrimaryKey = isPrimaryKey;
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                NotifyChanged("IsChecked");
                _model.ChangedSql();
            }
        }

        public bool IsPrimaryKey { get; private set; } = false;
        /// <summary>
        /// Bound so the check box is disabled for key columns.
        /// </summary>
        public bool IsCheckedEnabled { get { return !IsPrimaryKey; } }

        public string Name
        {
            get;
            private set;
        }
        /// <summary>
        /// Example: a key column named Id is shown as "Id (PK)".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (IsPrimaryKey)
                    return $"{Name} (PK)";
                return Name;
            }
        }
    }
}
