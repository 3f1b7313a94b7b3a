// Stand-in for DbShell's database analyser base: reads a database's structure into DatabaseInfo (full, by phase, or incrementally).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.AbstractDb
{
	public abstract class DatabaseAnalyser : IDisposable
	{
		public DatabaseServerVersion ServerVersion { get; set; }
		public DbConnection Connection { get; set; }
		/// <summary>Database to analyse; null = the connection's current database.</summary>
		public string DatabaseName { get; set; }
		/// <summary>Linked server through which the database is reached (four-part names); null = none.</summary>
		public string LinkedServerName { get; set; }
		public DatabaseAnalysePhase Phase { get; set; } = DatabaseAnalysePhase.All;
		/// <summary>Non-fatal failures of single queries; the rest of the analysis goes on.</summary>
		public List<DatabaseAnalyserError> Errors { get; } = new List<DatabaseAnalyserError>();
		public DatabaseInfo Structure { get; set; }
		public DatabaseChangeSet ChangeSet { get; set; }

		/// <summary>Reads the objects that Phase asks for into a new Structure.</summary>
		public void FullAnalysis()
		{
			Structure = new DatabaseInfo();
			DoFullAnalysis();
			Structure.AfterLoadLink();
		}

		/// <summary>Compares the server's objects with Structure and fills ChangeSet.</summary>
		public void GetModifications()
		{
			ChangeSet = new DatabaseChangeSet();
			DoGetModifications();
		}

		/// <summary>Applies ChangeSet to Structure: drops removed objects, reloads added and changed ones.</summary>
		public void IncrementalAnalysis()
		{
			if (ChangeSet == null || Structure == null)
			{
				FullAnalysis();
				return;
			}
			DoIncrementalAnalysis();
			Structure.AfterLoadLink();
		}

		protected abstract void DoFullAnalysis();
		protected abstract void DoGetModifications();
		protected abstract void DoIncrementalAnalysis();

		/// <summary>True when Phase asks for the given part (Default means everything).</summary>
		protected bool WantPhase(DatabaseAnalysePhase part)
		{
			var phase = Phase == DatabaseAnalysePhase.Default ? DatabaseAnalysePhase.All : Phase;
			return (phase & part & ~(DatabaseAnalysePhase.Tables | DatabaseAnalysePhase.Views | DatabaseAnalysePhase.Routines | DatabaseAnalysePhase.Structures)) != 0;
		}

		/// <summary>Runs a query (values bound as parameters @p0, @p1...) and hands each row to the action; a failure is recorded in Errors.</summary>
		protected void Query(string sql, Action<IDataRecord> row, params object[] args)
		{
			try
			{
				using (var cmd = Connection.CreateCommand())
				{
					cmd.CommandText = sql;
					for (int i = 0; i < args.Length; i++)
					{
						var par = cmd.CreateParameter();
						par.ParameterName = "@p" + i;
						par.Value = args[i] ?? DBNull.Value;
						cmd.Parameters.Add(par);
					}
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							row(reader);
						}
					}
				}
			}
			catch (Exception err)
			{
				Errors.Add(new DatabaseAnalyserError { Message = err.Message, Detail = sql + "\r\n" + err });
			}
		}

		protected static string Str(IDataRecord r, int i)
		{
			return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
		}

		protected static int Int(IDataRecord r, int i)
		{
			return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
		}

		protected static bool Bool(IDataRecord r, int i)
		{
			return !r.IsDBNull(i) && Convert.ToBoolean(r.GetValue(i));
		}

		/// <summary>Splits a declared type such as "decimal(10,2)" or "VARCHAR(50)" into the bare name, length, precision and scale.</summary>
		public static void SetColumnType(ColumnInfo col, string declared)
		{
			declared = (declared ?? "").Trim();
			int p = declared.IndexOf('(');
			col.DataType = (p >= 0 ? declared.Substring(0, p) : declared).Trim();
			if (col.DataType == "") col.DataType = null;
			if (p < 0) return;
			var args = declared.Substring(p + 1).TrimEnd(')', ' ').Split(',');
			string t = col.DataType.ToLowerInvariant();
			if (t.Contains("char") || t.Contains("binary"))
			{
				col.Length = args[0].Trim().ToLowerInvariant() == "max" ? -1 : ParseInt(args[0]);
			}
			else
			{
				col.Precision = ParseInt(args[0]);
				if (args.Length > 1) col.Scale = ParseInt(args[1]);
			}
		}

		static int ParseInt(string s)
		{
			Int32.TryParse(s.Trim(), out int res);
			return res;
		}

		public virtual void Dispose()
		{
		}
	}
}
