/*
 * Ties the control's data context to a QueryDesignViewModel. When the data context changes, the
 * previous model is unsubscribed and closed, and the new one is subscribed and opened. Whenever
 * the bound model is active, or later becomes active, keyboard focus is moved to fakeButton once
 * the dispatcher reaches idle priority.
 */
namespace TeldaVan.QueryDesign
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
	using System.Windows.Threading;
	using TeldaVan.Core;
	using Core.AppObjects;
    using Core.QueryDesign;

    /// <summary>
    /// Interaction logic for QueryDesignControl.xaml
    /// </summary>
    public partial class QueryDesignControl : UserControl
    {
        /// <summary>
        /// Holds the model that is currently subscribed and opened. By the time the change is seen,
        /// DataContext already holds the new value, so the old model can only be reached through
        /// this field.
        /// </summary>
        private QueryDesignViewModel _bindedModel;

        public QueryDesignControl()
        {
            this.InitializeComponent();
        }

        public QueryDesignViewModel Model
        {
            get
            {
                return (QueryDesignViewModel) this.DataContext;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property.Name == "DataContext")
            {
                if (_bindedModel != null)
                {
                    // Unsubscribe before closing so that later IsActive changes on the old model
                    // no longer move focus in this control.
                    _bindedModel.PropertyChanged -= _bindedModel_PropertyChanged;
                    _bindedModel.Close ();
                }

                _bindedModel = Model;
               
                if (_bindedModel != null)
                {
	                _bindedModel.PropertyChanged += _bindedModel_PropertyChanged;
                    _bindedModel.Open ();
                    
                    if (_bindedModel.IsActive)
                    {
                        // Queued at ApplicationIdle so the focus call runs after the dispatcher's
                        // pending higher-priority work, such as layout and rendering, rather than
                        // during the data context change.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                            (Action)(() => fakeButton.Focus()));
                    }
                }
            }
        }

        void _bindedModel_PropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsActive" && _bindedModel != null && _bindedModel.IsActive)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    (Action)(() =>
                        {
                            // Checked again when the queued call runs, because the active document
                            // can change between the event and idle time.
                            if (Core.MainWindow.MainWindowModel.Instance.ActiveDocument == _bindedModel)
                                {
                                    fakeButton.Focus();
                                }
                        })
                );    
            }
        }
    }
}
