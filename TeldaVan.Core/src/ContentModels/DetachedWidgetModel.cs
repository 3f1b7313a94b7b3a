/*
 * Hosts one WidgetModel as a standalone document, filled from a task passed to the constructor.
 * When the task has a result, it is installed through the Widget setter and a WidgetLoaded message
 * is sent. The setter disposes and unlinks the previous widget, makes this the new widget's
 * container and raises change notifications for Widget, HeaderText and Image, which are both
 * derived from it. Close clears the widget so it is disposed with the document.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.WidgetModels;
using TeldaVan.Core.Widgets;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.CodeDom;
using System.Threading.Tasks;



namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Widget detached as standalone window
    /// </summary>
    public class DetachedWidgetModel : DocumentViewModel, IWidgetContainer
    {
        private WidgetModel _widget;

        public DateTime? LoadingWidgetTimestamp
        {
            get;
            set;
        }

        public DetachedWidgetModel(Task<WidgetModel> dataTask)
        {
            CallLoad(dataTask);
        }

        /// <summary>
        /// Async void started from the constructor; an already completed task is applied
        /// synchronously without a wait message. IsCompleted is also true for faulted or cancelled
        /// tasks, in which case Result throws.
        /// </summary>
        private async void CallLoad(Task<WidgetModel> dataTask)
        {
            if (dataTask.IsCompleted)
            {
                Widget = dataTask.Result;
                Messenger.Default.Send(new WidgetLoaded { Model = dataTask.Result });
            }
            else
            {
                SetWaitMessage("Loading widget...");
                var evaluated = await dataTask;
                ClearWaitMessage();
                Widget = evaluated;
                Messenger.Default.Send(new WidgetLoaded { Model = evaluated });
            }
        }

        public WidgetModel Widget
        {
            get
            {
                return _widget;
            }
            set
            {
                // The old widget is disposed before being unlinked; assigning the current widget
                // again disposes it and then re-attaches it.
                if (_widget != null)
                {
                    _widget.Dispose();
                    _widget.Container = null;
                }
                _widget = value;
                if (_widget != null)
                {
                    _widget.Container = this;
                }

                NotifyChanged("Widget");
                NotifyChanged("HeaderText");
                NotifyChanged("Image");
            }
        }

        public override void Close()
        {
            base.Close();
            // Setting null disposes the widget after the base close.
            Widget = null;
        }

        public override string HeaderText
        {
            get 
            {
                if(_widget == null)
                {
                    return "(not loaded)";
                }
                // Formatted as identifier followed by the objects' display text in parentheses,
                // e.g. "Chart (Orders)".
                return String.Format("{0} ({1})", _widget.WidgetMiner.Identifier, GlobalAppObjectSelection.GetObjectsDisplayText(_widget.Objects));
            }
        }

        public override string Image
        {
            get
            {
                if (_widget == null)
                {
                    return null;
                }
                return _widget.WidgetMiner.Image;
            }
        }
    }
}
