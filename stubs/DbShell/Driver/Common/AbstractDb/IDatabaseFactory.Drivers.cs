// Stand-in for DbShell's IDatabaseFactory (driver part): creates the analyser, bulk inserter, data adapter and parsing service of an engine.
using System.Data;
using System.Data.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.AbstractDb
{
	public partial interface IDatabaseFactory
	{
		DatabaseAnalyser CreateAnalyser();
		IBulkInserter CreateBulkInserter();
		IDialectDataAdapter CreateDataAdapter();
		ISqlParsingService CreateParsingService();
		/// <summary>A new, closed connection of the engine's ADO.NET provider.</summary>
		DbConnection CreateConnection(string connectionString);
	}

	/// <summary>Copies the rows of a reader into an existing table.</summary>
	public interface IBulkInserter
	{
		DbConnection Connection { get; set; }
		TableInfo DestinationTable { get; set; }
		IDatabaseFactory Factory { get; set; }
		void Run(ICdlReader reader);
	}

	/// <summary>Wraps a provider's data reader as a CDL reader with the engine's value conversions.</summary>
	public interface IDialectDataAdapter
	{
		/// <summary>keepOpen: the provider's reader stays open when the CDL reader is disposed (e.g. to move to its next result).</summary>
		ICdlReader AdaptReader(IDataReader reader, bool keepOpen);
	}
}
