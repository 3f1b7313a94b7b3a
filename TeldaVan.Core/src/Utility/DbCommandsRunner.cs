/*
 * Runs a SQL script batch by batch on one connection, inside a transaction when the connection can
 * start one, and lets another thread stop it. Run and Cancel share the cancellation flag and the
 * command that is executing; Dispose releases any transaction that Run left open.
 */
using System;
using System.Data.Common;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Utility;
using System.Threading.Tasks;

namespace TeldaVan.Core.Utility
{
	public class DbCommandsRunner: IDisposable {
		DbConnection _conn;
		DbTransaction _trans;
		string _sql;
		DbCommand _currentCommand;
		bool _isCancelled;

		public DbCommandsRunner(DbConnection conn, string sql) {
			this._conn = conn;
			this._sql = sql;
		}

		public void Dispose() {
			if (_trans != null) {
				_trans.Dispose();
				_trans=null;
			}
		}

		public void Run() {
			try {
				// If the connection cannot start a transaction, batches run without one and
				// nothing is committed or rolled back.
				_trans = _conn.BeginTransaction();
			} catch (System.Exception) {
				_trans = null;
			}
			try {
				foreach (string q in GoSplitter.GoSplit(_sql)) {
					// A cancelled run returns here without commit or rollback, and the transaction
					// stays open until Dispose.
					if (_isCancelled) {
						return;
					}
					using (var wcmd = _conn.CreateCommand()) {
						_currentCommand = wcmd;
						wcmd.Transaction = _trans;
						wcmd.CommandText = q;
						wcmd.ExecuteNonQueryEx();
						_currentCommand = null;
					}
				}
			} catch {
				if (_trans != null) {
					_trans.Rollback();
				}
				throw;
			}
			if (_trans != null && !_isCancelled) {
				_trans.Commit();
			}
		}
		
		public void Cancel() {
			_isCancelled = true;
			var cmd = _currentCommand; 
			if (cmd != null) {
				try {
					Task.Run(new Action(cmd.Cancel)).Wait(TimeSpan.FromSeconds(1));
				} catch {
					
				}
			}
		}

	}
}
