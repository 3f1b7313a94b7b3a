// Stand-in for DbShell's dialect data adapter: hands a provider's data reader on as a CDL reader.
using System.Data;
using DbShell.Driver.Common.CommonDataLayer;

namespace DbShell.Driver.Common.AbstractDb
{
	/// <summary>Wraps a provider's data reader as a CDL reader with the engine's value conversions.</summary>
	public interface IDialectDataAdapter
	{
		/// <summary>keepOpen: the provider's reader stays open when the CDL reader is disposed (e.g. to move to its next result).</summary>
		ICdlReader AdaptReader(IDataReader reader, bool keepOpen);
	}

	public class DialectDataAdapter : IDialectDataAdapter
	{
		public ICdlReader AdaptReader(IDataReader reader, bool keepOpen)
		{
			return new DataReaderAdapter(reader, keepOpen);
		}
	}
}
