using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.Editors
{
	/// <summary>
	/// Context analysis of an SQL editor text for code completion: finds the tables the text uses
	/// (with their aliases), binds them to the connection's structure, and tells what kind of name
	/// is expected at a position.
	/// </summary>
	public class SqlEditorAnalyser
	{
		public enum CodeContext
		{
			None,
			Table,
			Column,
			ColumnWithoutQualifier,
		}

		/// <summary>
		/// A table or view written in the text; Line and Column (zero-based) are where its name starts.
		/// </summary>
		public class TableItem
		{
			public List<string> Parts = new List<string>();
			public string Alias;
			public int Line;
			public int Column;
			public NameWithSchema FullName;
			public TableInfo Structure;
			public TableInfo RealTable;
			public TableDataAppObject TableData;

			public bool LessOrEqual(int line, int column)
			{
				return Line < line || (Line == line && Column <= column);
			}

			public bool LessOrEqual(TableItem other)
			{
				return LessOrEqual(other.Line, other.Column);
			}
		}

		static readonly HashSet<string> ClauseWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"select", "from", "where", "join", "on", "and", "or", "not", "by", "group", "order", "having", "update", "set", "into",
			"insert", "delete", "values", "as", "inner", "left", "right", "outer", "cross", "full", "union", "case", "when", "then",
			"else", "end", "in", "is", "like", "between", "distinct", "top", "table", "truncate", "exists", "with", "return", "go",
		};

		readonly List<SqlToken> _tokens;
		readonly ISqlDialect _dialect;
		readonly DatabaseConnection _connection;

		public List<TableItem> UsedTables { get; private set; } = new List<TableItem>();
		public List<NameWithSchema> TableNames { get; private set; } = new List<NameWithSchema>();
		public List<NameWithSchema> ViewNames { get; private set; } = new List<NameWithSchema>();

		public SqlEditorAnalyser(SqlTokenStream tokens, IDatabaseFactory factory, DatabaseConnection connection)
		{
			_tokens = tokens?.Where(x => !x.IsHidden).ToList();
			_dialect = factory?.CreateDialect();
			_connection = connection;
		}

		static bool IsWord(SqlToken t)
		{
			return t.Type == SqlTokenType.Identifier || t.Type == SqlTokenType.QuotedIdentifier;
		}

		bool IsKeyword(SqlToken t)
		{
			return t.Type == SqlTokenType.Identifier && (ClauseWords.Contains(t.Text) || (_dialect != null && _dialect.IsKeyword(t.Text)));
		}

		static string Word(SqlToken t)
		{
			return t.Type == SqlTokenType.Identifier ? t.Text.ToLowerInvariant() : null;
		}

		/// <summary>
		/// Collects the names written after FROM (with its comma list), JOIN, UPDATE and INTO, each
		/// with an optional alias ("orders o", "orders as o").
		/// </summary>
		public bool ParseInput()
		{
			if (_tokens == null)
				return false;
			for (int i = 0; i < _tokens.Count; i++)
			{
				var w = Word(_tokens[i]);
				if (w != "from" && w != "join" && w != "update" && w != "into")
					continue;
				int pos = i + 1;
				while (pos < _tokens.Count && IsWord(_tokens[pos]) && !IsKeyword(_tokens[pos]))
				{
					var item = new TableItem { Line = _tokens[pos].Line, Column = _tokens[pos].Column };
					item.Parts.Add(_tokens[pos++].Name);
					while (pos + 1 < _tokens.Count && _tokens[pos].Type == SqlTokenType.Dot && IsWord(_tokens[pos + 1]))
					{
						item.Parts.Add(_tokens[pos + 1].Name);
						pos += 2;
					}
					if (pos < _tokens.Count && Word(_tokens[pos]) == "as")
						pos++;
					if (pos < _tokens.Count && IsWord(_tokens[pos]) && !IsKeyword(_tokens[pos]))
						item.Alias = _tokens[pos++].Name;
					UsedTables.Add(item);
					if (w != "from" || pos >= _tokens.Count || _tokens[pos].Type != SqlTokenType.Comma)
						break;
					pos++;
				}
			}
			return true;
		}

		/// <summary>
		/// Resolves the used names against the connection's structure (tables first, then views);
		/// names found in neither are dropped. Fails when the structure is not loaded.
		/// </summary>
		public bool BindToModel()
		{
			var db = _connection?.Structure;
			if (db == null)
				return false;
			TableNames = db.Tables.Select(x => x.FullName).ToList();
			ViewNames = db.Views.Select(x => x.FullName).ToList();
			foreach (var item in UsedTables)
			{
				string name = item.Parts.Last(), schema = item.Parts.Count > 1 ? item.Parts[item.Parts.Count - 2] : null;
				var table = db.FindTableLike(schema, name);
				if (table != null)
				{
					item.FullName = table.FullName;
					item.Structure = item.RealTable = table;
					item.TableData = new TableAppObject(table);
					continue;
				}
				var view = db.FindViewLike(schema, name);
				if (view != null)
				{
					item.FullName = view.FullName;
					item.Structure = view.QueryInfo != null ? view.QueryInfo.ToTableInfo(false) : new TableInfo(null);
					item.TableData = new ViewAppObject(view);
				}
			}
			UsedTables.RemoveAll(x => x.Structure == null);
			return true;
		}

		/// <summary>
		/// The used table a qualifier names: an alias first, then the table name (with its schema
		/// when the qualifier has one).
		/// </summary>
		public TableItem FindUsedMatch(DepsName prefix)
		{
			var byAlias = prefix.Parts.Count == 1 ? UsedTables.FirstOrDefault(x => String.Equals(x.Alias, prefix.Name, StringComparison.OrdinalIgnoreCase)) : null;
			return byAlias ?? UsedTables.FirstOrDefault(x => String.Equals(x.FullName.Name, prefix.Name, StringComparison.OrdinalIgnoreCase)
				&& (prefix.Schema == null || String.Equals(x.FullName.Schema, prefix.Schema, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// What is expected at the zero-based position, judged from the tokens before it (the word
		/// being typed there does not count): a table after FROM, JOIN, UPDATE, INTO or a comma of a
		/// FROM list; a column after SELECT, WHERE, ON, BY and the like; a bare column in a SET list
		/// before "=" and in the column list of INSERT INTO t (...).
		/// </summary>
		public CodeContext GetContext(int line, int column)
		{
			var ctx = CodeContext.None;
			string clause = null;
			int nameState = 0;
			foreach (var t in _tokens ?? new List<SqlToken>())
			{
				bool startsBefore = t.Line < line || (t.Line == line && t.Column < column);
				bool endsBefore = t.Line < line || t.Column + t.Text.Length < column;
				bool word = IsWord(t) || t.Type == SqlTokenType.Variable || t.Type == SqlTokenType.Number;
				if (!startsBefore || (word && !endsBefore))
					break;
				var w = Word(t);
				if (w != null && ClauseWords.Contains(w))
				{
					switch (w)
					{
						case "from": case "join": case "update": case "into": case "table":
							ctx = CodeContext.Table;
							clause = w;
							nameState = 0;
							break;
						case "set":
							ctx = CodeContext.ColumnWithoutQualifier;
							clause = w;
							break;
						case "as": case "inner": case "left": case "right": case "outer": case "cross": case "full": case "insert": case "delete": case "truncate": case "group": case "order":
							break;
						case "go": case "end":
							ctx = CodeContext.None;
							break;
						default:
							ctx = CodeContext.Column;
							clause = w;
							break;
					}
					continue;
				}
				if (t.Type == SqlTokenType.Semicolon)
				{
					ctx = CodeContext.None;
				}
				else if (ctx == CodeContext.Table)
				{
					if (IsWord(t))
						nameState++;
					else if (t.Type == SqlTokenType.Dot && nameState == 1)
						nameState = 0;
					else if (t.Type == SqlTokenType.Comma && clause == "from")
						nameState = 0;
					else if (t.Type == SqlTokenType.LeftParen)
						ctx = clause == "into" && nameState > 0 ? CodeContext.ColumnWithoutQualifier : CodeContext.None;
				}
				else if (ctx == CodeContext.ColumnWithoutQualifier)
				{
					if (clause == "set" && t.Type == SqlTokenType.Operator && t.Text == "=")
						ctx = CodeContext.Column;
					else if (clause == "into" && t.Type == SqlTokenType.RightParen)
						ctx = CodeContext.None;
				}
				else if (ctx == CodeContext.Column && clause == "set" && t.Type == SqlTokenType.Comma)
				{
					ctx = CodeContext.ColumnWithoutQualifier;
				}
			}
			if (ctx == CodeContext.Table && nameState != 0)
				return CodeContext.None;
			return ctx;
		}
	}
}
