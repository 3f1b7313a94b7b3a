/*
 * Mirrors log4net output into Messages and runs ad-hoc DbShell commands. The constructor adds a
 * MemoryAppender to the root logger. A DispatcherTimer then drains that appender into Messages
 * every 0.2 seconds on the UI thread. Dispose removes the appender and stops the timer, and
 * capture continues until it is called. Run reports start, finish and errors only through the same
 * logger, so they appear in the console; the other commands clear, copy or save the collected
 * lines.
 */
using TeldaVan.Core.Utility;
using DbShell.Core.Runtime;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using log4net;

namespace TeldaVan.Core.ContentModels
{
    public class DiagnosticConsoleModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Attached to the root logger, so it receives events from every logger in the repository.
        /// </summary>
        private log4net.Appender.MemoryAppender _memoryAppender;

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so adding to the ObservableCollection needs no
        /// marshalling.
        /// </summary>
        private DispatcherTimer _timer;

        public string CommandText { get; set; }

        public ObservableCollection<string> Messages { get; private set; }

        public ICommand RunCommand { get; private set; }

        public ICommand ClearLogCommand { get; private set; }

        public ICommand CopyLogCommand { get; private set; }

        public ICommand SaveLogCommand { get; private set; }

        public ICommand TestErrorCommand { get; private set; }

        public DiagnosticConsoleModel()
        {
            RunCommand = new RelayCommand(p => Run());
            // The lambdas read Messages only when invoked, so creating the collection after them
            // is fine.
            ClearLogCommand = new RelayCommand(p => Messages.Clear());
            CopyLogCommand = new RelayCommand(p => CopyLog());
            SaveLogCommand = new RelayCommand(p => SaveLog());
            Messages = new ObservableCollection<string>();
            TestErrorCommand = new RelayCommand(p => TestError());

            _memoryAppender = new log4net.Appender.MemoryAppender();
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.AddAppender(_memoryAppender);
            _timer = new DispatcherTimer();
            _timer.Tick += timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(0.2);
            _timer.Start();
        }

        private void TestError()
        {
            throw new Exception("TEST ERROR");
        }

        private void SaveLog()
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog1.Filter = "Text files|*.txt";
            if (saveFileDialog1.ShowDialog() == true)
            {
                // Each collected line becomes one line of the text file.
                System.IO.File.WriteAllLines(saveFileDialog1.FileName, Messages);
            }            
        }

        private void CopyLog()
        {
            // Lines are joined with CRLF before copying.
            GuiTool.CopyToClipboard(Messages.CreateDelimitedText("\r\n"));
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Events are read and then cleared so each tick handles only events logged since the
            // previous one.
            var events = _memoryAppender.GetEvents();
            _memoryAppender.Clear();
            foreach(var ev in events)
            {
                var sw = new StringWriter();
                ev.WriteRenderedMessage(sw);
                if(ev.ExceptionObject != null)
                {
                    // Exception text is appended after a newline so it is split into separate
                    // lines below.
                    sw.Write("\n" + ev.ExceptionObject);
                }
                // Splitting on '\n' and trimming the end removes any '\r', e.g. "a\r\nb" adds "a"
                // and "b".
                foreach(var line in sw.ToString().Split('\n'))
                {
                    Messages.Add(line.TrimEnd());
                }
            }
        }

        private void Run()
        {
            try
            {
                var runner = new DbShell.Core.Runtime.ShellRunner();
                // No base directory is passed; load or start failures are logged, not rethrown,
                // and the runner is not kept.
                runner.LoadString(CommandText, null);
                runner.FinishedAsync += runner_FinishedAsync;
                _log.Info("DBSH-00169 Diagnostic command started");
                runner.Start();
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00170 Error running diagnostic command", ex);
            }
        }

        void runner_FinishedAsync()
        {
            _log.Info("DBSH-00171 Diagnostic command finished"); 
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Dispose()
        {
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(_memoryAppender);
            _timer.Stop();
        }
    }
}
