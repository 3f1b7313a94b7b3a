// Stand-in for DbShell's SqliteStorage: a SQLite file that keeps the rows of a query result or grid for paging.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Sqlite
{
	public class SqliteStorage : IDisposable
	{
		readonly object _sync = new object();
		readonly string _fileName;
		readonly bool _ownsFile;
		SQLiteConnection _conn;
		SQLiteTransaction _tran;
		SQLiteCommand _insert;
		/// <summary>.NET type of each column's first non-null value, to give values read back their type again.</summary>
		readonly Type[] _types;
		int _written;
		int _flushed;

		/// <summary>Creates the file (a new temporary one when fileName is null) with one table of the structure's columns.</summary>
		public SqliteStorage(TableInfo structure, string fileName = null)
		{
			Structure = structure;
			_types = new Type[structure.ColumnCount];
			_ownsFile = fileName == null;
			_fileName = fileName ?? Path.Combine(Path.GetTempPath(), "rows-" + Guid.NewGuid().ToString("N") + ".db3");
			_conn = new SQLiteConnection("Data Source=" + _fileName);
			_conn.Open();
			Execute("PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF; DROP TABLE IF EXISTS data; CREATE TABLE data ("
				+ String.Join(", ", Enumerable.Range(0, structure.ColumnCount).Select(i => "c" + i)) + (structure.ColumnCount == 0 ? "dummy" : "") + ")");
			_insert = _conn.CreateCommand();
			_insert.CommandText = "INSERT INTO data VALUES (" + String.Join(", ", Enumerable.Range(0, Math.Max(structure.ColumnCount, 1)).Select(i => "@p" + i)) + ")";
			for (int i = 0; i < Math.Max(structure.ColumnCount, 1); i++) _insert.Parameters.Add(new SQLiteParameter("@p" + i) { Value = DBNull.Value });
		}

		public TableInfo Structure { get; private set; }

		/// <summary>Rows written and flushed (readable).</summary>
		public int RowCount
		{
			get { return _flushed; }
		}

		void Execute(string sql)
		{
			using (var cmd = _conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>Appends a row (the record's values by column position); it is readable after Flush.</summary>
		public void Write(ICdlRecord record)
		{
			lock (_sync)
			{
				if (_tran == null) _tran = _conn.BeginTransaction();
				_insert.Transaction = _tran;
				for (int i = 0; i < _types.Length; i++)
				{
					object value = i < record.FieldCount ? record.GetValue(i) : null;
					if (value != null && !(value is DBNull) && _types[i] == null) _types[i] = value.GetType();
					_insert.Parameters[i].Value = ToStored(value);
				}
				_insert.ExecuteNonQuery();
				_written++;
			}
		}

		/// <summary>Commits the written rows, so they can be read.</summary>
		public void Flush()
		{
			lock (_sync)
			{
				if (_tran != null)
				{
					_tran.Commit();
					_tran.Dispose();
					_tran = null;
				}
				_flushed = _written;
			}
		}

		/// <summary>Rows start..start+count-1 (zero-based, in write order), with the values' original types.</summary>
		public ICdlReader ReadRows(int start, int count)
		{
			var rows = new List<ICdlRecord>();
			lock (_sync)
			{
				using (var cmd = _conn.CreateCommand())
				{
					cmd.CommandText = "SELECT * FROM data ORDER BY rowid LIMIT @count OFFSET @start";
					cmd.Parameters.AddWithValue("@count", Math.Max(0, Math.Min(count, _flushed - start)));
					cmd.Parameters.AddWithValue("@start", start);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							var values = new object[_types.Length];
							for (int i = 0; i < values.Length; i++) values[i] = FromStored(reader.IsDBNull(i) ? null : reader.GetValue(i), _types[i]);
							rows.Add(new ArrayDataRecord(Structure, values));
						}
					}
				}
			}
			return new CdlRecordsReader(Structure, rows);
		}

		static object ToStored(object value)
		{
			switch (value)
			{
				case null: return DBNull.Value;
				case DBNull _: return DBNull.Value;
				case string _: case long _: case double _: case byte[] _: return value;
				case bool b: return b ? 1L : 0L;
				case int _: case short _: case byte _: case sbyte _: case ushort _: case uint _: return Convert.ToInt64(value);
				case float f: return (double)f;
				case DateTime dt: return dt.ToString("o", CultureInfo.InvariantCulture);
				case DateTimeOffset dto: return dto.ToString("o", CultureInfo.InvariantCulture);
				case TimeSpan ts: return ts.ToString("c", CultureInfo.InvariantCulture);
				default: return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		static object FromStored(object value, Type type)
		{
			if (value == null || type == null || type == value.GetType()) return value;
			try
			{
				string s = Convert.ToString(value, CultureInfo.InvariantCulture);
				if (type == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
				if (type == typeof(TimeSpan)) return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
				if (type == typeof(Guid)) return Guid.Parse(s);
				if (type == typeof(bool)) return Convert.ToInt64(value) != 0;
				if (value is byte[] || type == typeof(byte[])) return value;
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				// a later row of another type (sql_variant): the stored form
				return value;
			}
		}

		/// <summary>Closes the file; a temporary file is deleted.</summary>
		public void Dispose()
		{
			lock (_sync)
			{
				if (_conn == null) return;
				_tran?.Dispose();
				_insert.Dispose();
				_conn.Dispose();
				_conn = null;
				if (_ownsFile)
				{
					try
					{
						File.Delete(_fileName);
					}
					catch (IOException)
					{
						// still open elsewhere: left to the temp folder's cleanup
					}
				}
			}
		}
	}
}
