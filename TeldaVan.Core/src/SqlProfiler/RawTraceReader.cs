using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// A SQL Server trace (sp_trace_*) writing to a file in the server's log folder, read back
	/// row by row through fn_trace_gettable. Next is called in a loop on the reader thread while
	/// TraceIsActive; StopTrace and CloseTrace may come from another thread and connection, after
	/// which the reader fetches the last rows and ends.
	/// </summary>
	public class RawTraceReader
	{
		// Always captured besides the columns asked for: DatabaseID, EventClass and EventSequence,
		// which orders the rows and marks how far they were read.
		static readonly int[] _requiredColumns = { 3, 27, 51 };
		// Filter values must have the column's own type: these columns are int, the other
		// numeric ones bigint.
		static readonly int[] _intColumns = { 3, 12, 18, 27 };

		SqlConnection _conn;
		string _path;
		long _lastSequence;
		HashSet<int> _events = new HashSet<int>();
		Queue<ProfilerEvent> _buffer = new Queue<ProfilerEvent>();
		volatile bool _active;
		volatile bool _stopRequested;

		public int TraceId { get; private set; }

		public RawTraceReader(SqlConnection conn, int traceId)
		{
			_conn = conn;
			TraceId = traceId;
		}

		public bool TraceIsActive
		{
			get { return _active || _buffer.Count > 0; }
		}

		SqlCommand Command(SqlConnection conn, string sql, params object[] namesAndValues)
		{
			var cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			cmd.Parameters.Add("@id", SqlDbType.Int).Value = TraceId;
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				var p = (SqlParameter)namesAndValues[i + 1];
				p.ParameterName = (string)namesAndValues[i];
				cmd.Parameters.Add(p);
			}
			return cmd;
		}

		static SqlParameter Param(SqlDbType type, object value)
		{
			return new SqlParameter { SqlDbType = type, Value = value ?? DBNull.Value };
		}

		/// <summary>
		/// Runs a trace procedure; its return code other than 0 is an error.
		/// </summary>
		void Exec(SqlConnection conn, string call, params object[] namesAndValues)
		{
			using (var cmd = Command(conn, "DECLARE @rc int; EXEC @rc = " + call + "; SELECT @rc", namesAndValues))
			{
				int rc = Convert.ToInt32(cmd.ExecuteScalar());
				if (rc != 0)
					throw new Exception($"DBSH-00000 {call.Split(' ')[0]} failed with code {rc}");
			}
		}

		public void CreateTrace()
		{
			string dir;
			using (var cmd = _conn.CreateCommand())
			{
				cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(4000))";
				var log = cmd.ExecuteScalar().ToString();
				dir = log.Substring(0, Math.Max(log.LastIndexOf('\\'), log.LastIndexOf('/')) + 1);
			}
			// Option 2 = the file rolls over at the given size (MB); the server adds ".trc".
			using (var cmd = Command(_conn, "DECLARE @rc int, @tid int; EXEC @rc = sp_trace_create @tid OUTPUT, 2, @file, @size; " +
				"IF @rc <> 0 RAISERROR('sp_trace_create failed with code %d', 16, 1, @rc); SELECT @tid, path FROM sys.traces WHERE id = @tid",
				"@file", Param(SqlDbType.NVarChar, dir + "TeldaVanTrace_" + Guid.NewGuid().ToString("N")),
				"@size", Param(SqlDbType.BigInt, 50L)))
			{
				using (var r = cmd.ExecuteReader())
				{
					r.Read();
					TraceId = r.GetInt32(0);
					_path = r.GetString(1);
				}
			}
			_lastSequence = 0;
		}

		public void SetEvent(int eventId, int[] columns)
		{
			_events.Add(eventId);
			foreach (var col in columns.Concat(_requiredColumns).Distinct())
			{
				Exec(_conn, "sp_trace_setevent @id, @ev, @col, @on",
					"@ev", Param(SqlDbType.Int, eventId), "@col", Param(SqlDbType.Int, col), "@on", Param(SqlDbType.Bit, true));
			}
		}

		public void SetFilter(int columnId, int logicalOperator, int comparisonOperator, long? value)
		{
			var type = _intColumns.Contains(columnId) ? SqlDbType.Int : SqlDbType.BigInt;
			SetFilter(columnId, logicalOperator, comparisonOperator, Param(type, type == SqlDbType.Int ? (object)(int?)value : value));
		}

		public void SetFilter(int columnId, int logicalOperator, int comparisonOperator, string value)
		{
			SetFilter(columnId, logicalOperator, comparisonOperator, Param(SqlDbType.NVarChar, value));
		}

		void SetFilter(int columnId, int logicalOperator, int comparisonOperator, SqlParameter value)
		{
			Exec(_conn, "sp_trace_setfilter @id, @col, @log, @cmp, @val",
				"@col", Param(SqlDbType.Int, columnId), "@log", Param(SqlDbType.Int, logicalOperator),
				"@cmp", Param(SqlDbType.Int, comparisonOperator), "@val", value);
		}

		public void StartTrace()
		{
			_stopRequested = false;
			Exec(_conn, "sp_trace_setstatus @id, 1");
			_active = true;
		}

		public void StopTrace(SqlConnection conn)
		{
			Exec(conn, "sp_trace_setstatus @id, 0");
			_stopRequested = true;
		}

		/// <summary>
		/// Deletes the trace definition on the server; the trace must be stopped.
		/// </summary>
		public void CloseTrace(SqlConnection conn)
		{
			Exec(conn, "sp_trace_setstatus @id, 2");
		}

		/// <summary>
		/// Ends reading: the reader loop stops after fetching the rows written so far.
		/// </summary>
		public void Close()
		{
			_stopRequested = true;
		}

		/// <summary>
		/// The next trace row, or null when none came within half a second. After a stop the
		/// remaining rows are read once more and TraceIsActive turns false when they are used up.
		/// </summary>
		public ProfilerEvent Next()
		{
			if (_buffer.Count == 0 && _active)
			{
				for (int i = 0; i < 10 && !_stopRequested; i++)
					Thread.Sleep(50);
				bool last = _stopRequested;
				ReadRows();
				if (last)
					_active = false;
			}
			return _buffer.Count > 0 ? _buffer.Dequeue() : null;
		}

		void ReadRows()
		{
			if (_path == null || _events.Count == 0)
				return;
			using (var cmd = Command(_conn, "SELECT EventSequence, EventClass, TextData, LoginName, DatabaseID, DatabaseName, ApplicationName, " +
				"Duration, CPU, Reads, Writes, SPID, StartTime, EndTime FROM fn_trace_gettable(@path, default) " +
				$"WHERE EventSequence > @seq AND EventClass IN ({string.Join(",", _events)}) ORDER BY EventSequence",
				"@path", Param(SqlDbType.NVarChar, _path), "@seq", Param(SqlDbType.BigInt, _lastSequence)))
			{
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						Func<int, object> get = i => r.IsDBNull(i) ? null : r.GetValue(i);
						var ev = new ProfilerEvent
						{
							EventSequence = Convert.ToInt64(get(0)),
							EventClass = Convert.ToInt32(get(1)),
							TextData = get(2)?.ToString(),
							LoginName = get(3)?.ToString(),
							DatabaseID = Convert.ToInt32(get(4)),
							DatabaseName = get(5)?.ToString(),
							ApplicationName = get(6)?.ToString(),
							Duration = Convert.ToInt64(get(7)),
							CPU = Convert.ToInt32(get(8)),
							Reads = Convert.ToInt64(get(9)),
							Writes = Convert.ToInt64(get(10)),
							SPID = Convert.ToInt32(get(11)),
							StartTime = Convert.ToDateTime(get(12)),
							EndTime = Convert.ToDateTime(get(13)),
						};
						_lastSequence = ev.EventSequence;
						_buffer.Enqueue(ev);
					}
				}
			}
		}
	}
}
