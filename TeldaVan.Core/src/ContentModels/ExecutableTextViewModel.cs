/*
 * Base for text documents that run something and collect a message log. Messages are queued under
 * a lock in a pending list, and only the message that finds the list empty hands
 * DoDispatchLogMessages to InvokableAction. That batch step moves the whole queue into the
 * observable Messages, numbers each message and requests a scroll to it. For error lines it also
 * underlines the line in the attached editor. A one-second DispatcherTimer, which subclasses start
 * and stop, re-raises the status property notifications so DurationText keeps advancing while a
 * run is in progress. Subclasses supply the start and finish times and an offset for SQL error
 * line numbers.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.MainWindow;
using System.Windows.Input;
using ICSharpCode.TreeView;
using TeldaVan.Core.Interfaces;
using System.Windows;
using System.IO;
using TeldaVan.Core.Project;
using System.Windows.Media;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using ICSharpCode.AvalonEdit.Document;
using TeldaVan.Core.Editors;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace TeldaVan.Core.ContentModels
{
    public abstract class ExecutableTextViewModel : TextDocumentViewModel
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private DispatcherTimer _dispatcherTimer;
        private ObservableCollection<ExecutableMessageItemModel> _messages = new ObservableCollection<ExecutableMessageItemModel>();
        /// <summary>
        /// Pending messages shared by DispatchLog and DoDispatchLogMessages; both touch it only
        /// inside a lock on the list itself.
        /// </summary>
        private List<ExecutableMessageItemModel> _messagesToDispatch = new List<ExecutableMessageItemModel>();        

        public virtual ObservableCollection<ExecutableMessageItemModel> Messages
        {
            get
            {
                return _messages;
            }
        }

        protected ExecutableTextViewModel()
        {
            // The timer is created here but not started; StartTimer and StopTimer control it.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
        }

        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            DoNotifyChangedStatus();
        }

        void DoDispatchLogMessages()
        {
            List<ExecutableMessageItemModel> list = new List<ExecutableMessageItemModel>();
            // The queue is copied and cleared under the lock, so the collection and marker work
            // below runs outside it. A message queued meanwhile finds the list empty and schedules
            // a new batch.
            lock (_messagesToDispatch)
            {
                list.AddRange(_messagesToDispatch);
                _messagesToDispatch.Clear();
            }

            foreach (ExecutableMessageItemModel msg in list)
            {
                // Numbers are one-based positions in Messages; with three messages already
                // present, the next one gets 4.
                msg.Number = Messages.Count + 1;
                Messages.Add(msg);
                Messenger.Default.Send<ScrollToMessage>(new ScrollToMessage(Messages, msg));

                if (AttachedView != null && AttachedView.MarkerService != null) {
                    // Only errors with no procedure name get a marker, and the range check keeps
                    // the line between 1 and LineCount before GetOffset is called.
                    if (msg.LineNumber != null && msg.LineNumber > 0 && msg.LineNumber <= Document.LineCount && msg.IsError && String.IsNullOrEmpty(msg.Procedure)) {
                        TextDocument td = Document;
                        int offset = td.GetOffset(msg.LineNumber.Value, 1);
                        DocumentPosition pos = new DocumentPosition(Document, offset, true);
                        pos.MoveRight();
                        // The marker starts at the line's first column and is as long as the
                        // distance pos moves under MoveRight.
                        ITextMarker tm = AttachedView.MarkerService.Create(offset, pos.Offset - offset);
                        tm.MarkerColor = Colors.Red;
                        tm.MarkerType = TextMarkerType.SquigglyUnderline;
                        tm.ToolTip = msg.Message;
                        // The tag marks this marker as a message marker, which RemoveErrorMarkers
                        // relies on.
                        tm.Tag = msg;
                    }
                }
            }
        }

        protected void DispatchLog(ExecutableMessageItemModel message)
        {
            _log.Info(message.Message);

            bool doDispatch;
            lock (_messagesToDispatch)
            {
                // Only the change from empty to non-empty schedules a dispatch; later messages
                // join the batch that is already pending.
                doDispatch = _messagesToDispatch.Count == 0;
                _messagesToDispatch.Add(message);
            }
            if (doDispatch)
            {
                InvokableAction(DoDispatchLogMessages);
            }
        }

        protected virtual DateTime? ExecuteStarted { get { return null; } }
        protected virtual DateTime? ExecuteFinished { get { return null; } }

        protected void DispatchLogMessage(string message, ExecutableMessageType type)
        {
            // Time is the time elapsed since ExecuteStarted, or null when the subclass reports no
            // start.
            ExecutableMessageItemModel logmessage = new ExecutableMessageItemModel()
            {
                Message = message,
                MessageType = type,
                Time = ExecuteStarted == null ? null : DateTime.Now - ExecuteStarted
            };

            DispatchLog(logmessage);
        }

        public void DispatchLogInfo(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Application);
        }

        public void DispatchLogError(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Error);
        }

        public void DispatchSqlException(System.Data.SqlClient.SqlException err)
        {
            // Each SqlError becomes its own Error message, whatever its Class value.
            foreach (System.Data.SqlClient.SqlError err2 in err.Errors)
            {
                DispatchSqlError(err2, ExecutableMessageType.Error);
            }
        }

        protected void DispatchSqlError(System.Data.SqlClient.SqlError error, ExecutableMessageType type)
        {
            DispatchLog(new ExecutableMessageItemModel()
            {
                Message = error.Message,
                Class = error.Class,
                LineNumber = error.LineNumber + GetSqlErrorStartLine(),
                State = error.State,
                Procedure = error.Procedure,
                MessageType = type,
            });
        }

        /// <summary>
        /// The default of 0 leaves SQL line numbers unchanged.
        /// </summary>
        protected virtual int GetSqlErrorStartLine()
        {
            return 0;
        }

        protected void InvokeChangedStatus()
        {
            InvokableAction(DoNotifyChangedStatus);
        }

        /// <summary>
        /// This runs on every timer tick and through InvokeChangedStatus. It also asks WPF to
        /// re-evaluate command availability.
        /// </summary>
        protected virtual void DoNotifyChangedStatus()
        {
            NotifyChanged("StatusText");
            CommandManager.InvalidateRequerySuggested();
            NotifyChanged("Image");
            NotifyChanged("StatusImage");
            NotifyChanged("DurationText");
            NotifyChanged("IsBusy");
        }

        protected void StartTimer()
        {
            _dispatcherTimer.Start();
        }

        protected void StopTimer()
        {
            _dispatcherTimer.Stop();
        }

        public string DurationText
        {
            get {
                // The format shows only the hours component and not days, so 90 seconds shows
                // "00:01:30" and 25 hours shows "01:00:00". While the run is going, the current
                // time stands in for the finish.
                if (ExecuteStarted == null)
                    return "";
                if (ExecuteFinished == null)
                    return (DateTime.Now - ExecuteStarted.Value).ToString("hh\':\'mm\':\'ss");
                return (ExecuteFinished.Value - ExecuteStarted.Value).ToString("hh\':\'mm\':\'ss");
            }
        }

        protected void RemoveErrorMarkers()
        {
            if (AttachedView != null && AttachedView.MarkerService != null)
            {
                // This removes only markers tagged with a message model, leaving other markers in
                // place.
                AttachedView.MarkerService.RemoveAll(m => m.Tag is ExecutableMessageItemModel);
            }
        }
    }    
}
