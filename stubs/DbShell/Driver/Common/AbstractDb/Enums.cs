// Stand-in for DbShell's AbstractDb enums: character casing, identifier quoting, select kind, analyse phases, column mapping.
using System;

namespace DbShell.Driver.Common.AbstractDb
{
	public enum CharacterCase
	{
		Upper,
		Lower,
	}

	public enum CharacterCase2
	{
		Lower,
		StartUpper,
	}

	public enum SqlIdentifierQuoteMode
	{
		Always,
		WhenNeeded,
		Quote = Always,
		QuoteIfNecessary = WhenNeeded,
	}

	public enum TargetColumnMapMode
	{
		ByName,
		ByPosition,
	}

	/// <summary>
	/// Analysis phases; each phase also carries the object categories (Tables, Views, Routines, Structures) whose lists it refreshes.
	/// </summary>
	[Flags]
	public enum DatabaseAnalysePhase
	{
		None = 0,
		Tables = 0x01,
		Views = 0x02,
		Routines = 0x04,
		Structures = 0x08,
		BasicObjectNames = 0x10 | Tables | Views | Routines,
		ObjectColumnList = 0x20 | Tables | Views | Structures,
		ProcedureParameters = 0x40 | Routines,
		GeneratedObjects = 0x80 | Structures,
		LoadingFinished = 0x100 | Tables | Views | Routines | Structures,
		All = 0x1FF,
		AnalyzeAll = All,
		Full = All,
		Default = 0x1000,
	}
}
