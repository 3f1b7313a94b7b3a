// Stand-in for DbShell's CsvQuotingMode: how a CSV writer quotes fields.
namespace DbShell.Driver.Common.Utility
{
	public enum CsvQuotingMode
	{
		/// <summary>Fields are quoted only when needed; quote characters inside are escaped.</summary>
		Escape,
		/// <summary>Every field is quoted.</summary>
		ForcedForAll,
	}
}
