/*
 * Base for documents that run a DbShell job through ShellRunner. ExecuteJob resets state and lets
 * ExecuteSpecial take over the run. Otherwise it loads the runner from batchOverride or from the
 * derived LoadRunner, initializes the scripting context and starts it. _runner_FinishedAsync then
 * records any error, disposes the runner and sends JobExecutionFinished. _isExecuting, _isError
 * and the start and finish times drive StatusText, StatusImage, IsBusy and which commands are
 * enabled.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Project;
using DbShell.Core.Runtime;
using System.Reflection;
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using RazorEngine.Templating;
using log4net;
using System.Windows;
using System.Windows.Threading;



namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Job viewmodel
    /// </summary>
    public abstract class DbShellExecutableViewModel : ExecutableTextViewModel
    {
        public ICommand ExecuteJobCommand { get; private set; }

        public ICommand StopExecutionCommand { get; private set; }

        /// <summary>
        /// True from just before the runner is created until the finish handler or a failure path
        /// resets it.
        /// </summary>
        protected bool _isExecuting;

        private bool _isError;

        private DateTime? _executeStarted;

        /// <summary>
        /// Null while a job is running; set on every completion or failure path.
        /// </summary>
        private DateTime? _executeFinished;

        protected override DateTime? ExecuteStarted
        {
            get
            {
                return _executeStarted;
            }
        }

        protected override DateTime? ExecuteFinished
        {
            get
            {
                return _executeFinished;
            }
        }

        public DbShellExecutableViewModel()
        {
            // Execution is enabled whenever no job is running; stopping also needs a live runner.
            ExecuteJobCommand = new RelayCommand(p => ExecuteJob(), p => ExecuteJobEnabled());
            StopExecutionCommand = new RelayCommand(p => StopJob(), p => StopJobEnabled());
        }

        /// <summary>
        /// Non-null only between creation in ExecuteJob and disposal in the finish handler or a
        /// failure path.
        /// </summary>
        ShellRunner _runner;

        private void StopJob()
        {
            // The finish handler may clear _runner at any time, so a local copy is used.
            var runner = _runner;
            if (runner != null)
            {
                runner.Abort();
            }
        }

        private bool StopJobEnabled()
        {
            // Also false in the short windows where _isExecuting is true but the runner is not yet
            // created or already released.
            return _isExecuting && _runner != null;
        }

        public bool ExecuteJobEnabled()
        {
            return !_isExecuting;
        }

        /// <summary>
        /// Depends only on _isError, so the ok image shows while a job is still running.
        /// </summary>
        public string StatusImage
        {
            get
            {
                if (_isError)
                {
                    return "/Images/errorsmall.png";
                }
                else
                {
                    return "/Images/oksmall.png";                    
                }
            }
        }

        public string StatusText
        {
            get
            {
                // Executing takes precedence, so a rerun after an error shows "Executing..."
                // rather than "Error".
                if (_isExecuting)
                {
                    return "Executing...";
                }
                else if (_isError)
                {
                    return "Error";
                }
                else
                {
                    return "Ready";
                }
            }
        }

        public override bool IsBusy
        {
            get
            {
                if(_isExecuting)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returning true makes ExecuteJob stop right after the reset, with no runner, timer or
        /// executing state.
        /// </summary>
        protected virtual bool ExecuteSpecial()
        {
            return false;
        }

        /// <summary>
        /// A false result aborts before any reset, so the previous messages and status stay
        /// visible.
        /// </summary>
        protected virtual bool AllowExecuteJob(DbShell.Common.IRunnable batchOverride)
        {
            return true;
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected abstract bool LoadRunner(DbShell.Core.Runtime.ShellRunner runner);

        public void ExecuteJob(DbShell.Common.IRunnable batchOverride = null)
        {
            if (!AllowExecuteJob(batchOverride))
            {
                return;
            }

            // Reset happens before ExecuteSpecial so a special run also starts with an empty
            // message list.
            _runner = null;
            _isError = false;
            Messages.Clear();

            if (ExecuteSpecial())
            {
                return;
            }

            _isExecuting = true; 
            StartTimer();
            try
            {
                DispatchLogInfo("Job execution started");
                _executeStarted = DateTime.Now;
                _executeFinished = null;
                _runner = new ShellRunner();
                // Handlers are attached before loading and starting so no output or completion is
                // missed.
                _runner.OutputMessage += runner_OutputMessage;
                _runner.FinishedAsync += _runner_FinishedAsync;
                try
                {
                    if (batchOverride != null)
                    {
                        _runner.LoadObject(batchOverride, null);
                    }
                    else
                    {
                        // A false result resets the execution state and returns with no runner
                        // started.
                        if(!LoadRunner(_runner))
                        {
                            StopTimer();
                            _runner = null;
                            _isExecuting = false;
                            _executeFinished = DateTime.Now;
                            InvokeChangedStatus();
                            return;
                        }
                    }
                    TeldaVanScripting.InitializeContext(_runner.Context);
                }
                catch (Exception ex)
                {
                    // Load and context-initialization failures are reported only to the document's
                    // messages, not to the log4net log.
                    DispatchLogError(ex.Message);
                    StopTimer();
                    _runner = null;
                    _isError = true;
                    _isExecuting = false;
                    _executeFinished = DateTime.Now;
                    return;
                }
                _runner.Start();
                InvokeChangedStatus();
            }
            catch (Exception ex)
            {
                // Catches failures from Start and anything before the inner try; these are also
                // written to the log4net log.
                DispatchLogError(ex.Message);
                _log.Error("DBSH-00104 error running query", ex);
                StopTimer();
                _runner = null;
                _isError = true;
                _isExecuting = false;
                _executeFinished = DateTime.Now;
                InvokeChangedStatus();
            }
            // Makes WPF re-query CanExecute so the execute and stop commands refresh at once.
            CommandManager.InvalidateRequerySuggested();
        }

        void _runner_FinishedAsync()
        {
            // Stops output forwarding before the runner is disposed.
            _runner.OutputMessage -= runner_OutputMessage;
            _isExecuting = false;
            _executeFinished = DateTime.Now;
            if (_runner.Error != null)
            {
                DispatchLogError(_runner.Error.Message);
                if(_runner.Error is TemplateCompilationException)
                {
                    var ex = (TemplateCompilationException)_runner.Error;
                    foreach(System.CodeDom.Compiler.CompilerError line in ex.Errors)
                    {
                        DispatchLogError(String.Format("{0}:{1} {2}", line.Line, line.Column, line.ErrorText));
                    }
                }
                _isError = true;
            }
            _runner.Dispose();
            _runner = null;
            InvokeChangedStatus();
            StopTimer();
            DispatchLogMessage("Job execution finished", ExecutableMessageType.Finish);
            // Queued at ApplicationIdle priority on the application dispatcher, so the reload runs
            // after pending UI work instead of inside this handler.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Action(ProcessViewModel.ReloadAfterFinish));
            Messenger.Default.Send(new JobExecutionFinished { Model = this });
        }

        private void runner_OutputMessage(string message)
        {
            DispatchLogMessage(message, ExecutableMessageType.Output);
        }


    }

}
