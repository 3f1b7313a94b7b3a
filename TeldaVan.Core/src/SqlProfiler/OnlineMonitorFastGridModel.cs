/*
 * Shows a grid of server processes built from the embedded processes.sql query, using a fixed set
 * of named columns. The data is loaded once at construction and again every 10 seconds by a
 * DispatcherTimer. Each load runs on the thread pool and replaces DataSource wholesale. The
 * sql_text column is not displayed but is read through GetSqlText. Close stops the timer.
 */
using System;
using System.Collections.Generic;
using FastWpfGrid;
using System.Data.SqlClient;
using System.Data;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.SqlProfiler
{
	public class OnlineMonitorFastGridModel : DataTableGridModel
    {
		private SqlProfilerViewModel _profiler;
		private DispatcherTimer _timer;
	

				
        /// <summary>
        /// Explicit columns map result column names to captions, in display order. The initial
        /// RefreshData call is not awaited, so the constructor returns before the first load
        /// finishes.
        /// </summary>
        public OnlineMonitorFastGridModel(SqlProfilerViewModel profiler)
        {       
			this.ExplicitColumns = new List<ExplicitColumnDefinition>();
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("session_id", "Session ID"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("task_state", "Task State"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("command", "Command"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("blocking_session_id", "Blocking Session ID"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("database_name", "Database"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("login_name", "Login"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("program_name", "Application"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("host_name", "Host"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("wait_time", "Wait time"));
            this.ExplicitColumns.Add(new ExplicitColumnDefinition("wait_type", "Wait type"));
            _profiler = profiler;
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(10);
            _timer.Tick += _timer_Tick;
            _timer.Start();
            RefreshData();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            RefreshData();
        }

        public async Task RefreshData()
        {
            // The query runs on a pool thread through Task.Run. When started from the dispatcher
            // thread, as the timer tick is, the assignment to DataSource resumes on that thread.
            DataSource = await Task.Run(() => DoLoadData());
        }

        private DataTable DoLoadData()
        {
            // Without a related connection the result is null, which clears the grid's data
            // source.
            if (_profiler.RelatedConnection == null)
            {
                return null;
            }

            using (var conn = _profiler.OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = ProfilerResources.GetProcessesSql;
                    using (var rdr = cmd.ExecuteReader())
                    {
                        return rdr.ToDataTable();
                    }
                }
            }
        }

        public string GetSqlText(int row)
        {
            var ds = this.DataSource;
            // Returns an empty string when there is no data or the row is out of range.
            if (ds != null && row >= 0 && row < ds.Rows.Count)
            {
                return ds.Rows[row]["sql_text"].SafeToString();
            }
            return "";
        }

        /// <summary>
        /// Setting the timer to null makes a second Close call do nothing.
        /// </summary>
        public void Close()
        {
            if(_timer != null)
                _timer.Stop();
            _timer = null;
        }
    }
}
