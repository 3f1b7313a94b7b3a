// Stand-in for DbShell's dialect data adapter: hands a provider's data reader on as a CDL reader.
using System.Data;
using DbShell.Driver.Common.CommonDataLayer;

namespace DbShell.Driver.Common.AbstractDb
{
	public class DialectDataAdapter : IDialectDataAdapter
	{
		public ICdlReader AdaptReader(IDataReader reader, bool keepOpen)
		{
			return new DataReaderAdapter(reader, keepOpen);
		}
	}
}
