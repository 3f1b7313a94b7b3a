/*
 * Edits a TimeInterval shown in a drop-down, reading it through a getter and writing it back
 * through a setter that the caller supplies; the interval is either a predefined enum value or a
 * custom From/To range. The selection properties and the date and time setters each build a new
 * TimeInterval, then Reload sends a ReloadTimeIntervalDropDown message so the view refreshes. A
 * _reloading flag makes those setters ignore writes that happen during that refresh. Opened
 * reloads the stored value, Ok saves and closes, Cancel closes without saving, and Closed saves a
 * changed interval if neither button was used.
 */
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Core.DialogModels
{
    public class TimeIntervalEditorModel : ViewModelBase
    {
        public ICommand OkCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        Func<TimeInterval> _getter;
        Action<TimeInterval> _setter;

        /// <summary>
        /// Holds the display name of every enum value in Enum.GetValues order, followed by
        /// "(Custom)"; the dictionary below maps each display name back to its enum value, and
        /// "(Custom)" has no entry.
        /// </summary>
        List<string> _intervalTypes = new List<string>();

        Dictionary<string, PredefinedTimeInterval> _predefinedIntervals = new Dictionary<string, PredefinedTimeInterval>();

        const string CustomInterval = "(Custom)";

        private TimeInterval _value;
        private bool _visible;

        public TimeIntervalEditorModel()
        {
            foreach (PredefinedTimeInterval pti in Enum.GetValues(typeof(PredefinedTimeInterval)))
            {
                var text = StringTool.DisplayNameFromCamelCase(pti.ToString(), true);
                _intervalTypes.Add(text);
                _predefinedIntervals[text] = pti;
            }
            _intervalTypes.Add(CustomInterval);
            OkCommand = new RelayCommand((p) =>
            {
                Ok();
            });
            CancelCommand = new RelayCommand((p) =>
            {
                Cancel();
            });
            Value = new TimeInterval(PredefinedTimeInterval.Today);
        }
	    /// <summary>
	    /// The getter supplies the interval being edited and the setter receives edits; Value is
	    /// read from the getter, replacing the Today default set by the parameterless constructor.
	    /// </summary>
	    public TimeIntervalEditorModel(bool visible, Func<TimeInterval> getter, Action<TimeInterval> setter)
            : this()
        {

            _getter = getter;
            _setter = setter;
            _visible = visible;
            Value = _getter();
        }

        /// <summary>
        /// Set by Ok and Cancel so that the Closed call after the drop-down closes does not save
        /// again; Opened clears it.
        /// </summary>
        private bool _denySave = false;

        void Cancel()
        {
            _denySave = true;
            Messenger.Default.Send(new CloseTimeIntervalDropDown() { Model = this });
        }

        void Ok()
        {
            _denySave = true;
            Save();
            Messenger.Default.Send(new CloseTimeIntervalDropDown() { Model = this });
        }

        public string SelectedIntervalType 
        {
            get
            {
                var val = Value;
                if (val.PredefinedInterval != null)
                {
                    return StringTool.DisplayNameFromCamelCase(val.PredefinedInterval.ToString(), true);
                }
                return CustomInterval;
            }
            set
            {
                if (_reloading)
                {
                    return;
                }
                // "(Custom)" is the one name without a dictionary entry, so choosing it turns the
                // current interval into explicit dates: choosing it while Today is selected keeps
                // today's From and To as a custom range.
                if (_predefinedIntervals.ContainsKey(value))
                {
                    Value = new TimeInterval(_predefinedIntervals[value]);
                }
                else
                {
                    Value = new TimeInterval(DateFrom, DateTo);
                }
                Reload();
            }
        }

        public int SelectedIntervalTypeIndex
        {
            // With N enum values, indices 0 to N-1 are the predefined intervals and index N is
            // "(Custom)".
            get { return _intervalTypes.IndexOf(SelectedIntervalType); }
            set
            {
                if (_reloading)
                {
                    return;
                }
                SelectedIntervalType = _intervalTypes[value];   
            }
        }

        bool _reloading = false;

        /// <summary>
        /// MVVM Light's Messenger calls registered handlers synchronously within Send, so any
        /// property writes the view makes while refreshing arrive while _reloading is true and are
        /// dropped, instead of building new values and reloading again.
        /// </summary>
        void Reload()
        {
            _reloading = true;
            Messenger.Default.Send(new ReloadTimeIntervalDropDown() { Model = this });
            _reloading = false;
        }


        public DateTime DateFrom { get { return this.Value.From; } }

        public DateTime DateTo { get { return this.Value.To; } }

        public void SetDateTo(DateTime value)
        {
            if (_reloading)
            {
                return;
            }
            // The date setters pass the picked value first and the current bound second, while the
            // time setters pass it second, so argument order is what separates a date edit from a
            // time edit.
            Value = new TimeInterval(DateFrom, TimeInterval.CombineDateTime(value, DateTo));
            Reload();
        }

        public void SetDateFrom(DateTime value)
        {
            if (_reloading)
            {
                return;
            }
            Value = new TimeInterval(TimeInterval.CombineDateTime(value, DateFrom), DateTo);
            Reload();
        }
        public void SetTimeTo(DateTime value)
        {
            if (_reloading)
            {
                return;
            }
            Value = new TimeInterval(DateFrom, TimeInterval.CombineDateTime(DateTo, value));
            Reload();
        }
        public void SetTimeFrom(DateTime value)
        {
            if (_reloading)
            {
                return;
            }
            Value = new TimeInterval(TimeInterval.CombineDateTime(DateFrom, value), DateTo);
            Reload();
        }

        public TimeInterval Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }

        public string IntervalText
        {
            get { return _getter().IntervalText; }
        }

        public List<string> IntervalTypes
        {
            get { return _intervalTypes; }
        }

        /// <summary>
        /// Writes Value through the caller's setter, then notifies IntervalText, which reads back
        /// through the getter.
        /// </summary>
        public void Save()
        {
            _setter(Value);
            NotifyChanged("IntervalText");
        }
        public bool EditorVisible
        {
            get { return _visible; }
        }

        public void Closed()
        {
            // Saves only when neither Ok nor Cancel ran since Opened and the edited IntervalId
            // differs from the stored one, so an unchanged interval is not written back.
            if (!_denySave && _value.IntervalId != _getter().IntervalId)
            {
                Save();
            }
        }

        public void Opened()
        {
            _value = _getter();
            _denySave = false;
            Reload();
        }

    }
}
