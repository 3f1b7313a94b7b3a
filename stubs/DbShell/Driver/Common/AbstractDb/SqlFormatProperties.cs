// Stand-in for DbShell's SqlFormatProperties: how a dumper writes keywords, identifiers, schemas and indentation.
namespace DbShell.Driver.Common.AbstractDb
{
	public class SqlFormatProperties
	{
		/// <summary>A new default instance on every call, so callers may change it freely.</summary>
		public static SqlFormatProperties Default
		{
			get { return new SqlFormatProperties(); }
		}

		public CharacterCase SqlCommandCase = CharacterCase.Upper;
		/// <summary>Null keeps identifiers as written.</summary>
		public CharacterCase? IdentifierCase;
		public SqlIdentifierQuoteMode IdentifierQuoteMode = SqlIdentifierQuoteMode.Always;
		/// <summary>Spaces per indentation level (&amp;&gt;).</summary>
		public int Indentation = 4;
		public bool UseSchema = true;

		internal SqlFormatProperties Clone()
		{
			return (SqlFormatProperties)MemberwiseClone();
		}
	}
}
