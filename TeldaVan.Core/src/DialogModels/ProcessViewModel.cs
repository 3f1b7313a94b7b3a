/*
 * Runs a DbShell batch through a ShellRunner and shows its progress: a numbered message log,
 * status text and image, elapsed time and a busy flag. Start logs a message, starts a one-second
 * refresh timer and starts the runner. Runner output and the finish handler queue log entries on
 * the WPF dispatcher, which is where Messages is changed. StopExecution aborts the runner under a
 * lock shared with the finish handler, which disposes the runner and sets it to null. After a run
 * finishes, the project and item lists are reloaded and the current connection is asked for
 * analysis.
 */
#region Using Directives

using System;
using System.Collections.ObjectModel;
using TeldaVan.Core.ContentModels;
using System.Windows.Threading;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using DbShell.Core.Runtime;
using DbShell.Common;
using TeldaVan.Core.AppObjects;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Project;
using DbShell.Core.Utility;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class ProcessViewModel : ViewModelBase
    {
        /// <summary>
        /// Becomes null once the run finishes. _runnerLock guards that change against
        /// StopExecution.
        /// </summary>
        private ShellRunner _runner;
        private readonly object _runnerLock = new object();
        public ObservableCollection<ExecutableMessageItemModel> Messages { get; private set; }

        private DateTime? _executeStarted = null;

        private DateTime? _executeFinished = null;

        private DispatcherTimer _dispatcherTimer;

        /// <summary>
        /// Starts as true, so StatusText reads "Executing" even before Start is called.
        /// </summary>
        private bool _isExecuting = true;

        private bool _isError = false;

        private bool _wasCanceled;

        readonly IRunnable _batch;

        private DatabaseProjectItem _connection;
        public ProcessViewModel(IRunnable batch, string name)
        {
            _batch = batch;
            _runner = new ShellRunner();
            _runner.LoadObject(batch, DatabaseProject.Instance.ProjectFolder);
            TeldaVanScripting.InitializeContext(_runner.Context);

            Name = name;
            Messages = new ObservableCollection<ExecutableMessageItemModel>();
            _runner.OutputMessage += runner_OutputMessage;
            _runner.FinishedAsync += _runner_FinishedAsync;

            // Timing starts at construction rather than at Start, so DurationText and message
            // times include any delay before Start is called.
            _executeStarted = DateTime.Now;
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            // Captured here, so EditJob uses the connection that was current when the process was
            // created, even after later switches.
            _connection = DatabaseConnection.CurrentItem;
            StopExecutionCommand = new RelayCommand(p => StopExecution(), p => StopExecutionEnabled());
            EditJobCommand = new RelayCommand(p => EditJob());
        }

        private void EditJob()
        {
            var connection = _connection != null ? "sqlserver://" + _connection.FullConnectionString : null;
            var src = XamlSerializer.Serialize(_batch, connection, false);
            // Null means the batch could not be serialized; the user gets an error and no job
            // window opens.
            if (src == null)
            {
                Dialog.Error("Current process couldn't be stored to job");
                return;
            }
            MainWindowModel.Instance.NewDbShellWindow(src);
        }

        public ICommand StopExecutionCommand {get;private set;}

        public ICommand EditJobCommand { get; private set; }

        [PopupMenu("Stop execution", ImageName = "/Images/stopsmall.png")]
        public void StopExecution()
        {
            // The null check and Abort run under the lock, so a finishing run cannot dispose the
            // runner between them. If the run has already finished, the method returns without
            // logging anything or changing the status.
            lock (_runnerLock)
            {
                if (_runner == null)
                    return;
                _runner.Abort();
            }
            // This flag disables the stop command and makes StatusText show "Canceling" until the
            // finish handler resets it.
            _wasCanceled = true;
            DispatchLogMessage("Process canceled", ExecutableMessageType.Error);
            DoNotifyChangedStatus();
        }

        string _name;

        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }


        [PopupMenuEnabled("Stop execution")]
        public bool StopExecutionEnabled()
        {
            return _isExecuting && _runner!=null && !_wasCanceled;
        }

        public void Start()
        {
            DispatchLogMessage("Process execution started",ExecutableMessageType.Output);
            _dispatcherTimer.Start();
            _runner.Start();
        }

        public string DurationText
        {
            get
            {
                if (!_executeStarted.HasValue)
                    return "";
                // While running, the value is the time elapsed until now; after the finish it is
                // the fixed total. For example, a start at 10:00:00 and a finish at 10:01:05 give
                // "00:01:05".
                if (!_executeFinished.HasValue)
                    return (DateTime.Now - _executeStarted.Value).ToString(@"hh\:mm\:ss");

                return (_executeFinished.Value - _executeStarted.Value).ToString(@"hh\:mm\:ss");
            }
            set
            {

            }
        }

        public bool ShowBusyIndicator
        {
            get
            {
                return _isExecuting;
            }
        }

        /// <summary>
        /// Fires every second once started, refreshing the duration and status bindings.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            DoNotifyChangedStatus();
        }

        private void _runner_FinishedAsync()
        {
            // Unhooking first stops any further output from this runner from being logged.
            _runner.OutputMessage -= runner_OutputMessage;
            _isExecuting = false;
            _executeFinished = DateTime.Now;
            if (_runner.Error != null)
            {
                DispatchLogError(_runner.Error.Message);

                // Template compilation errors are expanded into one "line:column text" entry each.
                if (_runner.Error is RazorEngine.Templating.TemplateCompilationException ex)
                {
                    foreach (var err in ex.Errors)
                    {
                        DispatchLogError(String.Format("{0}:{1} {2}", err.Line, err.Column, err.ErrorText));
                    }
                }

                _isError = true;
            }
            // Taken under the same lock as StopExecution, so an abort never reaches a runner that
            // is already disposed.
            lock (_runnerLock)
            {
                _runner.Dispose();
                _runner = null;
            }
            _wasCanceled = false;

            // The status refresh and the reload are queued on the dispatcher, in the same way as
            // the log entries.
            InvokeChangedStatus();
            StopTimer();
            if (_isError)
                DispatchLogMessage("Process execution finished with error",ExecutableMessageType.Error);
            else
                DispatchLogMessage("Process execution finished",ExecutableMessageType.Finish);
            InvokableAction(() => ReloadAfterFinish());
        }

        public static void ReloadAfterFinish()
        {
            DatabaseProject.Instance.UpdateProject();
            MainWindowModel.Instance.ReloadAllProjectItemLists();
            // The null-conditional call skips analysis when no connection is current.
            DatabaseConnection.Current?.RequestAnalysis(false);
        }

        void runner_OutputMessage(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Output);
        }

        #region Dispatching
        protected void DispatchLogMessage(string message,ExecutableMessageType type)
        {
            // Time is the elapsed time since construction, or null when no start time is set.
            var item = new ExecutableMessageItemModel()
            {
                Message = message,
                MessageType = type,
                Time = _executeStarted == null ? null : (DateTime?) DateTime.Now - _executeStarted,
            };
            DispatchLog(item);
        }
        protected void DispatchLogInfo(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Application);
        }
        protected void DispatchLogError(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Error);
        }

        void DoDispatchLog(ExecutableMessageItemModel message)
        {
            // Numbers start at 1 and follow insertion order, because they are assigned on the
            // dispatcher as each entry is added.
            message.Number = Messages.Count + 1;
            Messages.Add(message);
            // The view can use this message to scroll to the new entry.
            Messenger.Default.Send(new ScrollToMessage(Messages, message));
        }

        protected void DispatchLog(ExecutableMessageItemModel message)
        {
            InvokableAction(() =>
            {
                DoDispatchLog(message);
            });
        }

        public void InvokableAction(Action action)
        {
            // ApplicationIdle priority runs the action only after higher-priority dispatcher work,
            // such as input and rendering.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, action);
        }
        #endregion
        #region status worker
        protected void StartTimer()
        {
            _dispatcherTimer.Start();
        }

        protected void StopTimer()
        {
            _dispatcherTimer.Stop();
        }

        protected virtual void DoNotifyChangedStatus()
        {
            NotifyChanged(nameof(StatusText));
            NotifyChanged(nameof(StatusImage));
            NotifyChanged(nameof(DurationText));
            NotifyChanged(nameof(ShowBusyIndicator));
            // Makes WPF query CanExecute again, so the stop command's enabled state follows the
            // new status.
            CommandManager.InvalidateRequerySuggested();
        }
        protected void InvokeChangedStatus()
        {
            InvokableAction(DoNotifyChangedStatus);
        }
        public string StatusText
        {
            get
            {
                // "Canceling" appears only while the run is still executing after a stop request.
                // Once execution has ended, Error takes precedence over Finished.
                if (_isExecuting)
                {
                    if (_wasCanceled)
                        return "Canceling";
                    return "Executing";
                }
                if (_isError)
                    return "Error";
                    
                return "Finished";

            }
        }
        public string StatusImage
        {
            get
            {
                // Error is checked before executing here, the reverse of the order StatusText
                // uses.
                if (_isError)
                    return "/Images/errorsmall.png";
                if (_isExecuting)
                    return "/Images/runsmall.png";
                return "/Images/oksmall.png";
            }
        }
        #endregion

        [PopupMenu("Show window")]
        public void ShowWindow()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                Dialog.ShowProcessWindow(this);
            }));
        }
    }
}
