/*
 * Base view model with property-change notification, a list of wait messages for a busy overlay,
 * and OK/Cancel dialog commands. Both commands are built on first access and close dialogs by
 * sending a DispatchDialogResult message through the MvvmLight default messenger, carrying the
 * result and this model. OK sends true and Cancel sends null. Every wait-message change raises
 * notifications for WaitMessage and WaitMessageVisible, then calls the WaitMessageChanged hook.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TeldaVan.Core.Utility
{
	public class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
	{
		ICommand _okDialogCommand;
		ICommand _cancelDialogCommand;
		public ICommand OkDialogCommand {
			get {
				if (_okDialogCommand == null) {
					// The can-execute predicate reads the virtual IsOkDialogEnabled, so subclasses
					// decide when OK is available.
					_okDialogCommand = new RelayCommand(p => DispatchDialogResult(true), p => IsOkDialogEnabled);
				}
				return _okDialogCommand;
			}
		}
        public ICommand CancelDialogCommand {
            get {
				if (_cancelDialogCommand == null) {
					// No can-execute predicate is passed.
					_cancelDialogCommand = new RelayCommand(p => DispatchDialogResult(null));
				}
                return _cancelDialogCommand;
            }
        }
        List<string> _waitMessages = new List<string>();


		public virtual bool IsOkDialogEnabled { get { return true; } }
		public virtual bool BackgroundProcessRunning { get { return false; } }
		#region INotifyPropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public virtual void NotifyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			// A null or empty name throws instead of raising a notification.
			if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException("propertyName");
			if (PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
        #endregion

        #region WaitMessage
        public string WaitMessage
        {
            get
            {
                // The first entry is shown. After Push("A") and Push("B"), "A" is shown until
                // PopWaitMessage is called, and then "B" is shown.
                if (_waitMessages.Count > 0) 
					return _waitMessages[0];
                else return null;
            }
        }
        void ChangedWaitMessage()
        {
			NotifyChanged("WaitMessage");
            NotifyChanged("WaitMessageVisible");
            WaitMessageChanged();
        }
        public void SetWaitMessage(string value)
        {
            _waitMessages.Clear();
            _waitMessages.Add(value);
            ChangedWaitMessage();
        }
        public void PushWaitMessage(string value)
        {
            _waitMessages.Add(value);
            ChangedWaitMessage();
        }
        public void PopWaitMessage()
        {
            // Removes the first entry, not the newest one. The notifications are raised even when
            // the list was already empty.
            if (_waitMessages.Count > 0) _waitMessages.RemoveAt(0);
            ChangedWaitMessage();
        }
        public void ClearWaitMessage()
        {
            _waitMessages.Clear();
            ChangedWaitMessage();
        }
        public bool WaitMessageVisible { get { return _waitMessages.Count > 0; } }
        protected virtual void WaitMessageChanged() { }
        #endregion

        public void DetachAllPropertyChangedHandlers()
        {
			// Removes every subscriber at once, whoever attached it.
			PropertyChanged = null;
        }

        public void DispatchDialogResult(bool? result)
        {
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<Messages.DispatchDialogResult>(
				new Messages.DispatchDialogResult { Result = result, Model = this });
        }


    }

}
