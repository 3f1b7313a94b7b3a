// Stand-in for DbShell's database factory base: the parts the SQL Server and SQLite factories share (default caps, bulk inserter, data adapter, parsing service).
namespace DbShell.Driver.Common.AbstractDb
{
	public abstract class DatabaseFactoryBase
	{
		public virtual SqlDialectCaps DialectCaps
		{
			get { return new SqlDialectCaps(); }
		}

		public virtual SqlDumperCaps DumperCaps
		{
			get { return new SqlDumperCaps(); }
		}

		public IBulkInserter CreateBulkInserter()
		{
			return new BulkInserter();
		}

		public IDialectDataAdapter CreateDataAdapter()
		{
			return new DialectDataAdapter();
		}

		public ISqlParsingService CreateParsingService()
		{
			return new SqlParsingService();
		}
	}
}
