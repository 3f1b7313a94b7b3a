/*
 * Keeps a bounded in-memory list of profiler events and presents it as a fast grid. Push appends
 * under a lock on the list and drops the oldest events past FiltersConfig.MaximumEventCount,
 * counting the drops so row numbers keep rising. A one-second DispatcherTimer turns the recorded
 * add/change timestamps into a full refresh or an added-rows notification, then asks the view to
 * scroll to the last record. Column headers come from the profiler's TraceHistoryStructure, and
 * column 2 renders SQL text, collapsing multi-line text to a line count.
 */
using System;
using System.Collections.Generic;
using FastWpfGrid;
using System.Data.SqlClient;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using System.Linq;

namespace TeldaVan.Core.SqlProfiler
{
    public class OnlineTraceFastGridModel : FastGridModelBase
    {
        List<ProfilerEvent> _events = new List<ProfilerEvent>();
        private SqlProfilerViewModel _profiler;

        /// <summary>
        /// Only whether these are null is read. Push sets them, and each timer tick clears them.
        /// </summary>
        public DateTime? LastAddedTime;
        public DateTime? LastChangedTime;

        private DispatcherTimer _timer;

        public OnlineTraceFastGridModel(SqlProfilerViewModel profiler)
        {
            _profiler = profiler;
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += _timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// A full refresh takes priority when events were removed, because dropping from the front
        /// shifts every row index. A scroll message is sent on every tick, whether or not anything
        /// changed.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            if (LastChangedTime != null)
            {
                NotifyRefresh();
            }
            else if (LastAddedTime != null)
            {
                NotifyAddedRows();
            }
            Messenger.Default.Send(new ScrollToLastRecord() { Model = this });
            LastAddedTime = null;
            LastChangedTime = null;
        }

        public override IFastGridCell GetColumnHeader(IFastGridView view, int column)
        {
            var cell = new FastGridCellImpl();
            cell.AddTextBlock(_profiler.TraceHistoryStructure.Columns[column].Name);
            return cell;
        }

        public string GetSqlText(int row)
        {
        	lock(_events)
        	{
				if (row >= 0 && row < _events.Count)
				{
					return _events[row].TextData;
				}
			}
            return "";
        }

        /// <summary>
        /// Out-of-range rows and any exception give an empty string. Column 0 numbers rows across
        /// trimming: after 5 events were dropped, row 0 shows 6. Times use the sortable "s" format
        /// with T replaced by a space, giving yyyy-MM-dd HH:mm:ss. Column 2 is drawn by GetCell.
        /// </summary>
        public override string GetCellText(int row, int column)
        {
            if (row < 0 || row >= _events.Count) return "";
            try
            {
                var evt = _events[row];
                switch (column)
                {
                    case 0: return ((row + _deletedEventCount + 1).ToString());
                    case 1: return (ProfilerEvents.Names[evt.EventClass]);
                    case 3: return (evt.DatabaseName);
                    case 4: return (evt.ApplicationName);
                    case 5: return (evt.LoginName);
                    case 6: return ((evt.Duration / 1000).ToString());
                    case 7: return (evt.CPU.ToString());
                    case 8: return (evt.Reads.ToString());
                    case 9: return (evt.Writes.ToString());
                    case 10: return (evt.SPID.ToString());
                    case 11: return (evt.StartTime.ToString("s").Replace("T", " "));
                    case 12: return (evt.EndTime.ToString("s").Replace("T", " "));
                    default:
                        return "";
                }
            }
            catch
            {
                return "";
            }
        }

        private int _deletedEventCount;

        /// <summary>
        /// The line count is newlines + 1. For example, "SELECT 1\nFROM t" shows a gray italic "(2
        /// lines)" with the full text as a tooltip that is always shown. Null text counts as 0
        /// lines and goes to the plain text branch.
        /// </summary>
        public override IFastGridCell GetCell(IFastGridView view, int row, int column)
        {
        	lock(_events)
        	{
				if (column == 2 && row >= 0 && row < _events.Count)
				{
					var cell = new FastGridCellImpl();
					var str = _events[row].TextData;
					var linecount = str != null ? str.Count(x => x == '\n') + 1 : 0;
					if (linecount > 1)
					{
						cell.Blocks.Add(new FastGridBlockImpl()
						{
							BlockType = FastGridBlockType.Text,
							TextData = string.Format("({0} lines)", linecount),
							IsItalic = true,
							FontColor = Colors.Gray
						});
						cell.ToolTipVisibility = TooltipVisibilityMode.Always;
						cell.ToolTipText = str;
					}
					else
					{
						cell.AddTextBlock(str);
					}
					return cell;
				}
			}
            return base.GetCell(view, row, column);
        }

        /// <summary>
        /// Resetting the deleted count restarts row numbering at 1. The refresh is raised after the
        /// lock is released.
        /// </summary>
        public void Clear()
        {
            lock (_events)
            {
                _events.Clear();
                _deletedEventCount = 0;
            }
            NotifyRefresh();
        }

        public override int ColumnCount
        {
            get { return _profiler.TraceHistoryStructure.ColumnCount; }
        }


        public override int RowCount
        {
            get { return _events.Count; }
        }

        /// <summary>
        /// Trimming happens before the add, so the list can hold one more than the maximum. For
        /// example, with a maximum of 1000: at 1000 events nothing is removed and the list grows to
        /// 1001. The next push trims to 1000 and then adds, back to 1001. The Any check stops the
        /// loop on an empty list.
        /// </summary>
        public void Push(ProfilerEvent evt)
        {
            lock (_events)
            {
                var removed = false;
                while (_events.Any() && _events.Count > _profiler.FiltersConfig.MaximumEventCount)
                {
                    _events.RemoveAt(0);
                    _deletedEventCount++;
                    removed = true;
                }
                _events.Add(evt);
                LastAddedTime = DateTime.Now;
                if (removed)
                {
                    LastChangedTime = DateTime.Now;
                }
            }
        }
    }
}
