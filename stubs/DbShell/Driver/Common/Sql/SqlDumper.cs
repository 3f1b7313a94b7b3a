// Stand-in for DbShell's SqlDumper: the format engine (Put codes) and the DDL shared by the dialects' dumpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.Sql
{
	public class SqlDumper : ISqlDumper
	{
		protected ISqlOutputStream _stream;
		int _indent;
		bool _atLineStart;

		public SqlDumper(ISqlOutputStream stream, IDatabaseFactory factory, SqlFormatProperties props)
		{
			_stream = stream;
			Factory = factory;
			Dialect = factory.CreateDialect();
			// a copy, so changes made through one dumper don't leak into shared properties
			FormatProperties = props?.Clone() ?? new SqlFormatProperties();
		}

		public SqlFormatProperties FormatProperties { get; private set; }
		public ISqlDialect Dialect { get; private set; }
		public IDatabaseFactory Factory { get; private set; }

		/// <summary>Formats with a new dumper of the factory's dialect and default format properties.</summary>
		public static string Format(IDatabaseFactory factory, string format, params object[] args)
		{
			var sw = new StringWriter();
			var dmp = factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, null), new SqlFormatProperties());
			dmp.Put(format, args);
			return sw.ToString();
		}

		public static string GetCasedString(string text, CharacterCase2 casing)
		{
			if (String.IsNullOrEmpty(text))
			{
				return text;
			}
			if (casing == CharacterCase2.StartUpper)
			{
				return Char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
			}
			return text.ToLowerInvariant();
		}

		/// <summary>True when the identifier is not a plain word (letters, digits, _, not starting with a digit) or is a keyword of the dialect.</summary>
		public static bool MustBeQuoted(string ident, ISqlDialect dialect)
		{
			if (String.IsNullOrEmpty(ident))
			{
				return false;
			}
			if (!Char.IsLetter(ident[0]) && ident[0] != '_')
			{
				return true;
			}
			if (ident.Any(c => !Char.IsLetterOrDigit(c) && c != '_'))
			{
				return true;
			}
			return dialect != null && dialect.IsKeyword(ident);
		}

		public void Put(string format, params object[] args)
		{
			args = args ?? new object[] { null };
			int argIndex = 0;
			int i = 0, n = format.Length;
			var text = new StringBuilder();
			while (i < n)
			{
				char c = format[i];
				if (c == '^')
				{
					int j = i + 1;
					while (j < n && (Char.IsLetterOrDigit(format[j]) || format[j] == '_'))
					{
						j++;
					}
					Append(text, GetKeyword(format.Substring(i + 1, j - i - 1)));
					i = j;
					continue;
				}
				if (c == '&' && i + 1 < n && "n><&".IndexOf(format[i + 1]) >= 0)
				{
					switch (format[i + 1])
					{
						case 'n': NewLine(text); break;
						case '>': _indent++; break;
						case '<': if (_indent > 0) _indent--; break;
						default: Append(text, "&"); break;
					}
					i += 2;
					continue;
				}
				if (c == '%' && i + 1 < n)
				{
					if (format[i + 1] == '%')
					{
						Append(text, "%");
						i += 2;
						continue;
					}
					int j = i + 1;
					char sep = '\0';
					if (format[j] == ',' || format[j] == ';')
					{
						sep = format[j];
						j++;
					}
					if (j < n && "ifvsk".IndexOf(format[j]) >= 0)
					{
						char code = format[j];
						object arg = args[argIndex++];
						if (sep == '\0')
						{
							Append(text, FormatArg(code, arg));
						}
						else
						{
							var items = arg is string || !(arg is IEnumerable) ? new object[] { arg } : ((IEnumerable)arg).Cast<object>();
							bool first = true;
							foreach (var item in items)
							{
								if (!first)
								{
									Append(text, sep == ',' ? ", " : ",");
								}
								if (sep == ';')
								{
									NewLine(text);
								}
								Append(text, FormatArg(code, item));
								first = false;
							}
						}
						i = j + 1;
						continue;
					}
				}
				if (c == '\n')
				{
					NewLine(text);
				}
				else
				{
					Append(text, c.ToString());
				}
				i++;
			}
			_stream.Write(text.ToString());
		}

		public void PutCmd(string format, params object[] args)
		{
			Put(format, args);
			EndCommand();
		}

		public void WriteRaw(string text)
		{
			_stream.Write(text);
		}

		public void EndCommand()
		{
			_stream.EndCommand();
		}

		/// <summary>Appends text; the indentation of a new line is written before its first text, so "&amp;n&amp;&gt;" indents the next line.</summary>
		void Append(StringBuilder sb, string text)
		{
			if (String.IsNullOrEmpty(text))
			{
				return;
			}
			if (_atLineStart)
			{
				sb.Append(' ', _indent * Math.Max(0, FormatProperties.Indentation));
				_atLineStart = false;
			}
			sb.Append(text);
		}

		void NewLine(StringBuilder sb)
		{
			sb.Append('\n');
			_atLineStart = true;
		}

		string GetKeyword(string word)
		{
			return FormatProperties.SqlCommandCase == CharacterCase.Lower ? word.ToLowerInvariant() : word.ToUpperInvariant();
		}

		string FormatArg(char code, object arg)
		{
			switch (code)
			{
				case 'i': return QuoteIdent(arg is NameWithSchema nws ? nws.Name : arg?.ToString());
				case 'f': return FormatFullName(arg);
				case 'v': return GetLiteral(arg);
				case 'k': return GetKeyword(arg?.ToString() ?? "");
				default: return arg?.ToString() ?? "";
			}
		}

		protected string QuoteIdent(string ident)
		{
			if (String.IsNullOrEmpty(ident))
			{
				return "";
			}
			if (FormatProperties.IdentifierCase == CharacterCase.Lower)
			{
				ident = ident.ToLowerInvariant();
			}
			else if (FormatProperties.IdentifierCase == CharacterCase.Upper)
			{
				ident = ident.ToUpperInvariant();
			}
			if (FormatProperties.IdentifierQuoteMode == SqlIdentifierQuoteMode.Always)
			{
				return Dialect.QuoteIdentifier(ident);
			}
			return Dialect.QuoteIdentifierIfNecessary(ident);
		}

		/// <summary>%f: a NameWithSchema, a named object (its FullName), or a plain name.</summary>
		protected string FormatFullName(object arg)
		{
			var name = arg as NameWithSchema ?? (arg as NamedObjectInfo)?.FullName;
			if (name == null)
			{
				return QuoteIdent(arg?.ToString());
			}
			if (FormatProperties.UseSchema && SupportsSchemas && !String.IsNullOrEmpty(name.Schema))
			{
				return QuoteIdent(name.Schema) + "." + QuoteIdent(name.Name);
			}
			return QuoteIdent(name.Name);
		}

		protected virtual bool SupportsSchemas
		{
			get { return true; }
		}

		/// <summary>SQL literal of a value.</summary>
		public virtual string GetLiteral(object value)
		{
			switch (value)
			{
				case null:
				case DBNull _:
					return "NULL";
				case string s:
					return QuoteString(s);
				case char ch:
					return QuoteString(ch.ToString());
				case bool b:
					return b ? "1" : "0";
				case Enum e:
					return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
				case DateTime dt:
					return "'" + FormatDateTime(dt) + "'";
				case DateTimeOffset dto:
					return "'" + dto.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture) + "'";
				case TimeSpan ts:
					return "'" + ts.ToString("c", CultureInfo.InvariantCulture) + "'";
				case Guid g:
					return "'" + g.ToString() + "'";
				case byte[] bytes:
					return FormatBinary(bytes);
				case double d when Double.IsNaN(d) || Double.IsInfinity(d):
					return "NULL";
				case float f when Single.IsNaN(f) || Single.IsInfinity(f):
					return "NULL";
				case IFormattable fmt:
					return fmt.ToString(null, CultureInfo.InvariantCulture);
				default:
					return QuoteString(value.ToString());
			}
		}

		protected virtual string QuoteString(string s)
		{
			return "'" + s.Replace("'", "''") + "'";
		}

		protected virtual string FormatDateTime(DateTime dt)
		{
			return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		protected virtual string FormatBinary(byte[] bytes)
		{
			return "X'" + Convert.ToHexString(bytes) + "'";
		}

		// ---- DDL shared by the dialects (standard syntax); dialect dumpers override what differs ----
		// A method leaves ending its (last) command to the caller, as the program's callers call EndCommand after it;
		// one that writes several commands ends all but the last. AllowIdentityInsert, the Rename* methods and
		// Create/DropForeignKey end their commands themselves: the program also calls them without EndCommand
		// (identity switches around inserts, RenameDatabaseObject, loops over references).

		public virtual void AllowIdentityInsert(NameWithSchema table, bool allow)
		{
		}

		public virtual void TruncateTable(NameWithSchema table)
		{
			Put("^delete ^from %f", table);
		}

		public virtual void CreateTable(TableInfo table)
		{
			WriteCreateTable(table.FullName, table.Columns, table.PrimaryKey, table.Uniques, table.Checks, table.ForeignKeys);
			foreach (var index in table.Indexes)
			{
				EndCommand();
				CreateIndex(index);
			}
		}

		/// <summary>CREATE TABLE with the columns and constraints given (without ending the command).</summary>
		protected void WriteCreateTable(NameWithSchema name, IEnumerable<ColumnInfo> columns, PrimaryKeyInfo pk, IEnumerable<UniqueInfo> uniques, IEnumerable<CheckInfo> checks, IEnumerable<ForeignKeyInfo> fks)
		{
			Put("^create ^table %f (&>", name);
			bool first = true;
			var colList = columns.ToList();
			foreach (var col in colList)
			{
				Put(first ? "&n" : ",&n");
				WriteColumnDefinition(col, pk);
				first = false;
			}
			var constraints = new List<ConstraintInfo>();
			if (pk != null && !IsInlinePrimaryKey(pk, colList))
			{
				constraints.Add(pk);
			}
			constraints.AddRange(uniques);
			constraints.AddRange(checks);
			constraints.AddRange(fks);
			foreach (var cnt in constraints)
			{
				Put(",&n");
				WriteConstraintDefinition(cnt);
			}
			Put("&<&n)");
		}

		/// <summary>True when the primary key is written in its column's definition (SQLite's INTEGER PRIMARY KEY AUTOINCREMENT).</summary>
		protected virtual bool IsInlinePrimaryKey(PrimaryKeyInfo pk, List<ColumnInfo> columns)
		{
			return false;
		}

		protected virtual string GetTypeText(ColumnInfo col)
		{
			string len = col.LengthDisplay;
			return len != "" && !(col.DataType ?? "").Contains("(") ? col.DataType + "(" + len + ")" : col.DataType;
		}

		protected virtual void WriteColumnDefinition(ColumnInfo col, PrimaryKeyInfo pk)
		{
			if (col.ComputedExpression != null)
			{
				Put("%i ^as %s", col.Name, ParenthesizedExpression(col.ComputedExpression));
				return;
			}
			Put("%i %s", col.Name, GetTypeText(col));
			if (col.AutoIncrement)
			{
				WriteAutoIncrement(col);
			}
			Put(col.NotNull ? " ^not ^null" : " ^null");
			if (col.DefaultValue != null)
			{
				if (col.DefaultConstraint != null && SupportsNamedDefaults)
				{
					Put(" ^constraint %i", col.DefaultConstraint);
				}
				Put(" ^default %s", col.DefaultValue);
			}
		}

		protected virtual bool SupportsNamedDefaults
		{
			get { return true; }
		}

		protected virtual void WriteAutoIncrement(ColumnInfo col)
		{
		}

		protected static string ParenthesizedExpression(string expr)
		{
			expr = expr.Trim();
			return expr.StartsWith("(") && expr.EndsWith(")") ? expr : "(" + expr + ")";
		}

		protected void WriteConstraintDefinition(ConstraintInfo cnt)
		{
			if (!String.IsNullOrEmpty(cnt.ConstraintName))
			{
				Put("^constraint %i ", cnt.ConstraintName);
			}
			switch (cnt)
			{
				case PrimaryKeyInfo pk:
					Put("^primary ^key (%,i)", ColumnNames(pk.Columns));
					break;
				case UniqueInfo uq:
					Put("^unique (%,i)", ColumnNames(uq.Columns));
					break;
				case CheckInfo check:
					Put("^check %s", ParenthesizedExpression(check.Definition ?? ""));
					break;
				case ForeignKeyInfo fk:
					Put("^foreign ^key (%,i) ^references %f (%,i)", ColumnNames(fk.Columns), fk.RefTableFullName, ColumnNames(fk.RefColumns));
					WriteForeignKeyAction("delete", fk.OnDeleteAction);
					WriteForeignKeyAction("update", fk.OnUpdateAction);
					break;
			}
		}

		void WriteForeignKeyAction(string kind, ForeignKeyAction action)
		{
			switch (action)
			{
				case ForeignKeyAction.NoAction: Put(" ^on %k ^no ^action", kind); break;
				case ForeignKeyAction.Cascade: Put(" ^on %k ^cascade", kind); break;
				case ForeignKeyAction.SetNull: Put(" ^on %k ^set ^null", kind); break;
				case ForeignKeyAction.SetDefault: Put(" ^on %k ^set ^default", kind); break;
			}
		}

		protected static List<string> ColumnNames(IEnumerable<ColumnReference> cols)
		{
			return cols.Select(x => x.RefColumnName).ToList();
		}

		public virtual void DropTable(TableInfo table, bool testIfExists)
		{
			Put(testIfExists ? "^drop ^table ^if ^exists %f" : "^drop ^table %f", table.FullName);
		}

		public virtual void RenameTable(TableInfo table, string newName)
		{
			PutCmd("^alter ^table %f ^rename ^to %i", table.FullName, newName);
		}

		public virtual void ChangeTableSchema(TableInfo table, string newSchema)
		{
			throw new NotSupportedException("This database has no schemas");
		}

		public virtual void CreateColumn(ColumnInfo column)
		{
			Put("^alter ^table %f ^add ", column.OwnerTable.FullName);
			WriteColumnDefinition(column, null);
		}

		public virtual void DropColumn(ColumnInfo column)
		{
			Put("^alter ^table %f ^drop ^column %i", column.OwnerTable.FullName, column.Name);
		}

		public virtual void RenameColumn(ColumnInfo column, string newName)
		{
			PutCmd("^alter ^table %f ^rename ^column %i ^to %i", column.OwnerTable.FullName, column.Name, newName);
		}

		public virtual void ChangeColumn(ColumnInfo oldColumn, ColumnInfo newColumn)
		{
			throw new NotSupportedException("Changing a column is not supported by this database");
		}

		public virtual void CreatePrimaryKey(PrimaryKeyInfo pk)
		{
			AddConstraint(pk);
		}

		public virtual void DropPrimaryKey(PrimaryKeyInfo pk)
		{
			DropConstraint(pk);
		}

		public virtual void CreateForeignKey(ForeignKeyInfo fk)
		{
			AddConstraint(fk);
			EndCommand();
		}

		public virtual void DropForeignKey(ForeignKeyInfo fk)
		{
			DropConstraint(fk);
			EndCommand();
		}

		public virtual void CreateCheck(CheckInfo check)
		{
			AddConstraint(check);
		}

		public virtual void DropCheck(CheckInfo check)
		{
			DropConstraint(check);
		}

		public virtual void CreateUnique(UniqueInfo unique)
		{
			AddConstraint(unique);
		}

		public virtual void DropUnique(UniqueInfo unique)
		{
			DropConstraint(unique);
		}

		protected virtual void AddConstraint(ConstraintInfo cnt)
		{
			Put("^alter ^table %f ^add ", cnt.OwnerTable.FullName);
			WriteConstraintDefinition(cnt);
		}

		protected virtual void DropConstraint(ConstraintInfo cnt)
		{
			Put("^alter ^table %f ^drop ^constraint %i", cnt.OwnerTable.FullName, cnt.ConstraintName);
		}

		public virtual void CreateIndex(IndexInfo index)
		{
			Put("^create%s ^index %i ^on %f (", index.IsUnique ? GetKeyword(" unique") : "", index.ConstraintName, index.OwnerTable.FullName);
			WriteIndexColumns(index.Columns.Where(x => !x.IsIncluded));
			Put(")");
		}

		protected void WriteIndexColumns(IEnumerable<ColumnReference> cols)
		{
			bool first = true;
			foreach (var col in cols)
			{
				Put(first ? "%i" : ", %i", col.RefColumnName);
				if (col.IsDescending)
				{
					Put(" ^desc");
				}
				first = false;
			}
		}

		public virtual void DropIndex(IndexInfo index)
		{
			Put("^drop ^index %f", new NameWithSchema(index.OwnerTable.Schema, index.ConstraintName));
		}

		public virtual void RenameConstraint(ConstraintInfo constraint, string newName)
		{
			throw new NotSupportedException("Renaming constraints is not supported by this database");
		}

		// ---- views and routines: their CREATE text is stored whole ----

		/// <summary>The object's CREATE text with its first CREATE keyword replaced by ALTER.</summary>
		protected static string CreateToAlter(string createSql)
		{
			return Regex.Replace(createSql ?? "", @"^((\s|--[^\n]*\n|/\*.*?\*/)*)create\b", "$1ALTER", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		protected void WriteObjectSql(string sql)
		{
			WriteRaw((sql ?? "").Trim());
		}

		public virtual void CreateView(ViewInfo view)
		{
			WriteObjectSql(view.CreateSql);
		}

		public virtual void DropView(ViewInfo view, bool testIfExists)
		{
			Put(testIfExists ? "^drop ^view ^if ^exists %f" : "^drop ^view %f", view.FullName);
		}

		public virtual void AlterView(ViewInfo view)
		{
			WriteObjectSql(CreateToAlter(view.CreateSql));
		}

		public virtual void RenameView(ViewInfo view, string newName)
		{
			RenameSqlObject(view, newName);
		}

		public virtual void ChangeViewSchema(ViewInfo view, string newSchema)
		{
			ChangeSqlObjectSchema(view, newSchema);
		}

		public virtual void CreateStoredProcedure(StoredProcedureInfo proc)
		{
			WriteObjectSql(proc.CreateSql);
		}

		public virtual void DropStoredProcedure(StoredProcedureInfo proc, bool testIfExists)
		{
			DropSqlObject(proc, "procedure", testIfExists);
		}

		public virtual void AlterStoredProcedure(StoredProcedureInfo proc)
		{
			WriteObjectSql(CreateToAlter(proc.CreateSql));
		}

		public virtual void RenameStoredProcedure(StoredProcedureInfo proc, string newName)
		{
			RenameSqlObject(proc, newName);
		}

		public virtual void ChangeStoredProcedureSchema(StoredProcedureInfo proc, string newSchema)
		{
			ChangeSqlObjectSchema(proc, newSchema);
		}

		public virtual void CreateFunction(FunctionInfo func)
		{
			WriteObjectSql(func.CreateSql);
		}

		public virtual void DropFunction(FunctionInfo func, bool testIfExists)
		{
			DropSqlObject(func, "function", testIfExists);
		}

		public virtual void AlterFunction(FunctionInfo func)
		{
			WriteObjectSql(CreateToAlter(func.CreateSql));
		}

		public virtual void RenameFunction(FunctionInfo func, string newName)
		{
			RenameSqlObject(func, newName);
		}

		public virtual void ChangeFunctionSchema(FunctionInfo func, string newSchema)
		{
			ChangeSqlObjectSchema(func, newSchema);
		}

		public virtual void CreateTrigger(TriggerInfo trigger)
		{
			WriteObjectSql(trigger.CreateSql);
		}

		public virtual void DropTrigger(TriggerInfo trigger, bool testIfExists)
		{
			DropSqlObject(trigger, "trigger", testIfExists);
		}

		public virtual void AlterTrigger(TriggerInfo trigger)
		{
			WriteObjectSql(CreateToAlter(trigger.CreateSql));
		}

		public virtual void RenameTrigger(TriggerInfo trigger, string newName)
		{
			RenameSqlObject(trigger, newName);
		}

		public virtual void ChangeTriggerSchema(TriggerInfo trigger, string newSchema)
		{
			ChangeSqlObjectSchema(trigger, newSchema);
		}

		protected virtual void DropSqlObject(NamedObjectInfo obj, string kind, bool testIfExists)
		{
			Put(testIfExists ? "^drop %k ^if ^exists %f" : "^drop %k %f", kind, obj.FullName);
		}

		protected virtual void RenameSqlObject(NamedObjectInfo obj, string newName)
		{
			throw new NotSupportedException("Renaming " + obj.ObjectType + " is not supported by this database");
		}

		protected virtual void ChangeSqlObjectSchema(NamedObjectInfo obj, string newSchema)
		{
			throw new NotSupportedException("This database has no schemas");
		}
	}
}
