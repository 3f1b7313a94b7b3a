// Stand-in for DbShell's ShellRunner: loads a script or a command and runs it in its context, synchronously or on a thread.
// Its commands' output messages and the error that ends a run on a thread go to log4net too.
using System;
using System.Reflection;
using System.Threading;
using DbShell.Common;
using log4net;

namespace DbShell.Core.Runtime
{
	public class ShellRunner : IDisposable
	{
		static readonly ILog _log = LogManager.GetLogger(typeof(ShellRunner));
		IRunnable _main;
		volatile bool _canceled;

		public ShellRunner()
		{
			Context = new ShellContext(this);
		}

		public ShellContext Context { get; private set; }

		/// <summary>The exception that ended a run started by Start, or null.</summary>
		public Exception Error { get; private set; }

		/// <summary>Messages written by the commands (raised on the running thread).</summary>
		public event Action<string> OutputMessage;

		/// <summary>Raised on the worker thread when a run started by Start ends (also after an error or Abort).</summary>
		public event Action FinishedAsync;

		internal bool IsCanceled
		{
			get { return _canceled; }
		}

		internal void RaiseOutputMessage(string message)
		{
			_log.Info(message);
			OutputMessage?.Invoke(message);
		}

		/// <summary>Parses the script; directory is where its relative file names resolve (null: current directory).</summary>
		public void LoadString(string text, string directory = null)
		{
			LoadObject(ShellLoader.LoadString(text), directory);
		}

		public void LoadObject(object obj, string directory = null)
		{
			_main = obj as IRunnable ?? throw new ArgumentException("The script's root element is not a command: " + obj?.GetType().Name);
			Context.Directory = directory;
		}

		/// <summary>Runs on the calling thread; errors are thrown.</summary>
		public void Run()
		{
			if (_main == null)
			{
				throw new InvalidOperationException("Nothing loaded to run");
			}
			_main.Run(Context);
		}

		public void Start()
		{
			var thread = new Thread(() =>
			{
				try
				{
					Run();
				}
				catch (Exception ex)
				{
					Error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
					_log.Error("DBSH-00000 Error running script", Error);
				}
				FinishedAsync?.Invoke();
			});
			thread.IsBackground = true;
			thread.Name = "ShellRunner";
			thread.Start();
		}

		/// <summary>Asks the run to stop: the next command to start throws OperationCanceledException.</summary>
		public void Abort()
		{
			_canceled = true;
		}

		public void Dispose()
		{
			_canceled = true;
			Context.Dispose();
		}
	}
}
