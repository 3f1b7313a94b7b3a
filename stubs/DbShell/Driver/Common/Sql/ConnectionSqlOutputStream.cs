// Stand-in for DbShell's ConnectionSqlOutputStream: collects a dumper's text and runs it on a connection when a command ends.
using System.Data.Common;
using System.Text;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Common.Sql
{
	public class ConnectionSqlOutputStream : ISqlOutputStream
	{
		DbConnection _conn;
		DbTransaction _tran;
		StringBuilder _buffer = new StringBuilder();

		public ConnectionSqlOutputStream(DbConnection conn, DbTransaction tran, ISqlDialect dialect)
		{
			_conn = conn;
			_tran = tran;
		}

		public void Write(string text)
		{
			_buffer.Append(text);
		}

		public void EndCommand()
		{
			string sql = _buffer.ToString();
			_buffer.Clear();
			foreach (var batch in GoSplitter.GoSplit(sql))
			{
				if (string.IsNullOrWhiteSpace(batch.Data))
				{
					continue;
				}
				using (var cmd = _conn.CreateCommand())
				{
					cmd.Transaction = _tran;
					cmd.CommandText = batch.Data;
					cmd.ExecuteNonQuery();
				}
			}
		}
	}
}
