// Stand-in for DbShell's ISqlDialect: identifier quoting, comment stripping and type names of one SQL dialect.
using System;

namespace DbShell.Driver.Common.AbstractDb
{
	public interface ISqlDialect
	{
		IDatabaseFactory Factory { get; }
		/// <summary>Enum whose member names are the dialect's type names.</summary>
		Type SpecificTypeEnum { get; }
		string QuoteIdentifier(string ident);
		string QuoteIdentifierIfNecessary(string ident);
		string StripComments(string sql);
		bool IsKeyword(string word);
		/// <summary>Text written after each command in a script.</summary>
		string CommandDelimiter { get; }
	}
}
