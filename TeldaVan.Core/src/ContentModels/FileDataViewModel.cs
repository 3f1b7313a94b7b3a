/*
 * Shows rows from a tabular source in a paged grid backed by SQLite storage. The constructor
 * builds that storage from the source's row format and starts a background task that copies every
 * row into it. The task flushes from time to time and queues a UI refresh after each flush. A
 * failure in loading is reported to the user in a message box.
 */
using TeldaVan.Core.Utility;
using TeldaVan.Core.GridView;
using System;
using System.Threading.Tasks;
using DbShell.Common;
using DbShell.Driver.Sqlite;
using System.Windows;
using System.Windows.Threading;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.ContentModels
{
    public class FileDataViewModel : SqliteStoragePagingModel
    {
        private readonly ITabularDataSource _source;
        private readonly string _title;

        public FileDataViewModel(ITabularDataSource source, string title)
            : base(new SqliteStorage(source.GetRowFormat(TeldaVanScripting.CreateShellContext()), null), null, null, null)
        {
            _source = source;
            _title = title;
            // Loading starts in the constructor and is not awaited; exceptions from LoadData are
            // shown to the user on the UI thread.
            Task.Run(new Action(LoadData)).ContinueWith(t =>
            {
                // This continuation runs only when the task faults, and it shows the innermost
                // exception's message under the document title.
                string message = t.Exception.GetBaseException().Message;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(message, _title, MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private void LoadData()
        {
            using (ICdlReader reader = _source.CreateReader(TeldaVanScripting.CreateShellContext()))
            {
                int lastCount = 0;
                DateTime lastFlush = DateTime.Now;
                while (reader.Read())
                {
                    _fileData.Write(reader);
                    lastCount++;
                    // A flush needs both more than 10 rows and more than a second since the last
                    // flush; for example, 5 rows arriving over 3 seconds are not flushed until the
                    // loop ends.
                    if (lastCount > 10 && DateTime.Now - lastFlush > TimeSpan.FromSeconds(1))
                    {
                        DoFlush();
                        lastCount = 0;
                        lastFlush = DateTime.Now;
                    }
                }
                // The final flush covers whatever rows arrived after the last periodic flush,
                // including all of them for a short source.
                DoFlush();
            }
        }

        private void DoFlush()
        {
            _fileData.Flush();
            // BeginInvoke does not wait, so reading continues while the grid refresh waits for
            // idle priority.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                DataViewChanged();
            }));
        }
        public override string HeaderText
        {
            get { return _title; }
        }

        public override string Image
        {
            get { return "/Images/cdltablesmall.png"; }
        }

        public override bool ShouldSerializeToXml
        {
            get { return false; }
        }
    }
}
