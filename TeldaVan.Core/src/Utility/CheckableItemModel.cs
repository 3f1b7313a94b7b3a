namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Named item of a check list, such as a column offered in the split, merge or transform
    /// dialogs.
    /// </summary>
    public class CheckableItemModel : ViewModelBase
    {
        private string _name;
        private bool _isChecked;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged("Name");
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyChanged("IsChecked");
            }
        }
    }
}
