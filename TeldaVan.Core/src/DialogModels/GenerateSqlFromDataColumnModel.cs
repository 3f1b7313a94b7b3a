/*
 * Holds one column row of the SQL-from-data dialog, raising change notifications and calling back
 * into the owning dialog model that the constructor supplies.
 */
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class GenerateSqlFromDataColumnModel : ViewModelBase
    {
        private string _name;
        private bool _isSelected;

        public GenerateSqlFromDataDialogModel DialogModel { get; private set; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged("Name");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                NotifyChanged("IsSelected");
                // Runs on every assignment, even when the value is unchanged, so each toggle
                // rebuilds the dialog's preview.
                DialogModel.UpdatePreview();
            }
        }

        public bool IsKey
        {
            // Matches by name against the dialog's selected key columns, and no change
            // notification is raised for this value.
            get { return DialogModel.KeyColumns.Any(x => x.IsSelected && x.Name == Name); }
        }

        public ColumnInfo Info;

        public int ResultIndex;

        public GenerateSqlFromDataColumnModel(GenerateSqlFromDataDialogModel model)
        {
            DialogModel = model;
        }

        #region Overrides of Object

        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
