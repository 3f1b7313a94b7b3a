/*
 * Abstract base for tool panes. Subclasses must supply the header text and may override the image,
 * the busy state and the open, close and created hooks, which do nothing by default. ContentId is
 * found by searching the main window's named tools for this instance, and IsVisible raises a
 * change notification on every set.
 */
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.ContentModels
{
    public abstract class ToolViewModel : ViewModelBase
    {
        public abstract string HeaderText { get; }
        public virtual string LongHeaderText
        {
            get { return HeaderText; }
        }
        public virtual string Image
        {
            get { return null; }
        }

        public virtual void Close()
        {
        }

        public virtual void Open()
        {
        }

        public virtual void OnCreated()
        {
        }

        public virtual bool IsBusy
        {
            get
            {
                return false; 
            }
        }

        private bool _isVisible = true;

        protected ToolViewModel()
        {
        }

        public List<AppObject> ToolSelection = new List<AppObject>();

        public string ContentId
        {
            get
            {
                // First throws if this tool is not registered in ToolsByName; the lookup scans all
                // entries.
                return MainWindowModel.Instance.ToolsByName.First(i=> i.Value == this).Key; 
            }
        }

        public  bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; NotifyChanged("IsVisible"); }
        }
    }
}
