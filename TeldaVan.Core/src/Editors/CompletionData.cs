/*
 * Produces SQL code-completion entries for an AvalonEdit text area. A CodeCompletionProvider is
 * created per completion request: its constructor captures the current dialect, completion
 * settings and caret, then reads the line left of the caret for a partially typed name and the
 * nearest words. Callers then run the Generate methods that suit the context, and each appends
 * CompletionData items to the public list. The Is*Context and IsIn* helpers let callers choose
 * which generators to run. Each item carries display text, insert text, an icon, a priority and an
 * optional caret offset that is applied when the editor commits it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;

namespace TeldaVan.Core.Editors
{
    /// <summary>
    /// One completion entry: Text is shown in the list and also returned as Content, Insert
    /// replaces the typed segment on commit, and Description falls back to Insert when none is set.
    /// </summary>
    public class CompletionData : ICompletionData
    {
        protected BitmapSource _image;
        private CodeCompletionProvider _provider;
        private string _text;
        private string _insert;
        private object _description;
        private int? _caretPosition;
        /// <summary>
        /// Table and column items share the same priority, and join items rank one above them.
        /// Keyword and system-variable items take their priority from their keyword set, and
        /// procedure items keep the default of zero.
        /// </summary>
        public const double TablePririoty = 10;
        public const double ColumnPririoty = 10;
        public const double JoinPririoty = 11;
        public CompletionData(CodeCompletionProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// AvalonEdit calls this when the user accepts the item. The segment start is read before
        /// Replace, and the caret is then placed CaretPosition characters after it; for example, a
        /// segment at offset 40 with CaretPosition 7 puts the caret at 47. Without a CaretPosition
        /// the editor's own caret handling after Replace applies.
        /// </summary>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            int offset = completionSegment.Offset;
            textArea.Document.Replace(completionSegment, _insert);
            if (_caretPosition != null)
                textArea.Caret.Offset = offset + _caretPosition.Value;
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        public string Insert
        {
            get
            {
                return _insert;
            }
            set
            {
                _insert = value;
            }
        }

        public ImageSource Image
        {
            get
            {
                return _image;
            }
        }

        string _imagePath;
        public string ImagePath
        {
            get
            {
                return _imagePath;
            }
            // Setting the path also loads the bitmap through the shared cache, so Image stays null
            // until ImagePath is assigned.
            set
            {
                _imagePath = value;
                _image = Utility.BitmapCache.GetBitmap(value);
            }
        }

        public object Content
        {
            get
            {
                return this.Text;
            }
        }

        public object Description
        {
            get
            {
                return _description ?? _insert;
            }
            set
            {
                _description = value;
            }
        }

        public double Priority
        {
            get;
            set;
        }

        public int? CaretPosition
        {
            get
            {
                return _caretPosition;
            }
            set
            {
                _caretPosition = value;
            }
        }

        public bool WeakCompletion
        {
            get;
            set;
        }
    }

    public class CodeCompletionProvider
    {
        /// <summary>
        /// Nothing clears this list, so each generator appends to it.
        /// GenerateCompletionJoinCondition and GenerateCompletionJoins use this to add column or
        /// table items after their join items.
        /// </summary>
        public List<ICompletionData> CompletionData = new List<ICompletionData>();
        SqlEditorAnalyser _analyser;
        ISqlDialect _dialect;
        TextArea _textArea;
        /// <summary>
        /// This is the identifier fragment typed just before the caret, or null. While it is
        /// non-null, PartialInsert is true and generators insert bare names instead of qualified or
        /// quoted ones.
        /// </summary>
        public string PartialName;

        CharacterCase2 _keywordCase;
        bool _qualifiedNames;
        bool _quoteIdentifiers;
        SqlFormatProperties _formatProps;

        /// <summary>
        /// The constructor needs Project.DatabaseConnection to have a current dialect and
        /// structure. It also needs _textArea to be assigned before the caret-reading calls at its
        /// end.
        /// </summary>
        public CodeCompletionProvider(SqlEditorAnalyser analyser, TextArea textArea)
        {
            _analyser = analyser;
            _dialect = Project.DatabaseConnection.CurrentDialect;
            _textArea = textArea;

            var settings = TeldaVan.Core.Settings.CompletionSettings.Default;
            _keywordCase = settings.KeywordCase;
            // Schema-qualified names are forced on whenever the current structure is not
            // single-schema, whatever the setting says.
            _qualifiedNames = settings.QualifiedNames || !Project.DatabaseConnection.CurrentStructure.IsSingleSchema;
            _quoteIdentifiers = settings.QuoteIdentifiers;
            // Keyword case StartUpper formats SQL commands in lower case, and every other setting
            // formats them in upper case.
            _formatProps = new SqlFormatProperties
            {
                UseSchema = _qualifiedNames,
                IdentifierQuoteMode = settings.QuoteIdentifiers ? SqlIdentifierQuoteMode.Quote : SqlIdentifierQuoteMode.QuoteIfNecessary,
                SqlCommandCase = (_keywordCase == CharacterCase2.StartUpper ? CharacterCase.Lower : CharacterCase.Upper)
            };
            // This must follow the assignments of _textArea and _dialect, because the reverse
            // parser reads the caret line and uses the dialect.
            PartialName = FindPartiallyWrittenName();

            // This holds three words, with index 0 nearest the caret. Test and the keyword-context
            // checks read them.
            _reverseWords = FindReverseWords(2);
        }

        private void AddCompletionData(CompletionData data)
        {
            CompletionData.Add(data);
        }

        public bool PartialInsert { get { return PartialName != null; } }

        /// <summary>
        /// Tables and views are offered only when the reverse parser finds no name prefix before
        /// the caret. Each item inserts the bare name while a partial name is being typed, and
        /// otherwise the name is qualified and quoted through GetFullName.
        /// </summary>
        public void GenerateTables()
        {
            if (FindPrefix() == null)
            {
                foreach (var name in _analyser.TableNames)
                {
                    AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.TablePririoty, Text = name.Name, ImagePath = "/Images/tablesmall.png", Insert = PartialInsert ? name.Name : GetFullName(name) });
                }
                foreach (var name in _analyser.ViewNames)
                {
                    AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.TablePririoty, Text = name.Name, ImagePath = "/Images/viewsmall.png", Insert = PartialInsert ? name.Name : GetFullName(name) });
                }
            }
        }

        /// <summary>
        /// With a prefix, the prefix is matched against the statement's used tables and yields a
        /// star item plus one item per column of the match. Without a prefix, the same is done for
        /// every used table. qualifierContext decides whether inserted column names carry a table
        /// qualifier.
        /// </summary>
        public void GenerateColums(bool qualifierContext)
        {
            var prefix = FindPrefix();
            if (prefix != null)
            {
                //check alias match
                var matchItem = _analyser.FindUsedMatch(prefix);
                // A prefix that matches no used table adds nothing.
                if (matchItem != null)
                {
                    //star completion
                    string starText = String.Format("all ({0})", matchItem.FullName);
                    string starInsert = "";
                    foreach (ColumnInfo col in matchItem.Structure.Columns)
                    {
                        if (starInsert.Length > 0)
                        {
                            starInsert += ", ";
                            starInsert += (qualifierContext ? prefix.ToString() + "." : "") + GetShortName(col.Name);
                        }
                        else
                        {
                            starInsert += GetShortName(col.Name);
                        }
                    }
                    AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.ColumnPririoty, Text = starText, Insert = starInsert, ImagePath = "/Images/star_bluesmall.png" });

                    foreach (ColumnInfo col in matchItem.Structure.Columns)
                    {
                        AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.ColumnPririoty, Text = String.Format("{0} ({1})", col.Name, matchItem.FullName), Insert = PartialInsert ? col.Name : GetShortName(col.Name), ImagePath = "/Images/columnsmall.png" });
                    }
                }
            }
            else
            {
                // all columns of all  tables
                foreach (var table in _analyser.UsedTables)
                {
                    // The star item is labelled with the alias when there is one. For a table
                    // aliased o with columns id and name in qualifier context, it inserts "o.id,
                    // o.name"; without an alias, the full name from GetFullName takes o's place.
                    string starText = String.Format("all ({0})", table.Alias ?? table.FullName.ToString());
                    string starInsert = "";
                    foreach (ColumnInfo col in table.Structure.Columns)
                    {
                        if (starInsert.Length > 0)
                            starInsert += ", ";
                        var colIns = (qualifierContext ? (table.Alias ?? GetFullName(table.FullName)) + "." : "") + GetShortName(col.Name);
                        starInsert += colIns;
                    }
                    AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.ColumnPririoty, Text = starText, Insert = starInsert, ImagePath = "/Images/star_bluesmall.png" });
                    // In qualifier context, the table itself (its alias or its name) is also
                    // offered, with the view icon when its name is found in ViewNames.
                    if (qualifierContext)
                    {
                        AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.TablePririoty, Text = table.Alias ?? table.FullName.Name, Insert = PartialInsert ? (table.Alias ?? table.FullName.Name) : (table.Alias ?? GetFullName(table.FullName)), ImagePath = _analyser.ViewNames.IndexOf(table.FullName) >= 0 ? "/Images/viewsmall.png" : "/Images/tablesmall.png" });
                    }
                    // The display text shows the column, the table name and, for an aliased table,
                    // ":" followed by the alias.
                    foreach (ColumnInfo col in table.Structure.Columns)
                    {
                        string text = String.Format("{0} ({1}{2})", col.Name, table.FullName, table.Alias != null ? ":" + table.Alias : "");
                        var insert = (qualifierContext ? (table.Alias ?? GetFullName(table.FullName)) + "." : "") + GetShortName(col.Name);
                        AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.ColumnPririoty, Text = text, Insert = PartialInsert ? col.Name : insert, ImagePath = "/Images/columnsmall.png" });
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without an analyser. AvalonEdit caret lines and columns are 1-based, so
        /// both are reduced by one before the analyser is asked for the context. Contexts other
        /// than table and column add no items.
        /// </summary>
        public void GenerateTableOrColumnData()
        {
            if (_analyser == null) return;
            // A Column context requests qualified column inserts, and ColumnWithoutQualifier
            // requests bare ones.
            var ctx = _analyser.GetContext(_textArea.Caret.Line - 1, _textArea.Caret.Column - 1);
            switch (ctx)
            {
                case SqlEditorAnalyser.CodeContext.Table:
                    GenerateTables();
                    break;
                case SqlEditorAnalyser.CodeContext.Column:
                case SqlEditorAnalyser.CodeContext.ColumnWithoutQualifier:
                    GenerateColums(ctx == SqlEditorAnalyser.CodeContext.Column);
                    break;
            }
        }

        /// <summary>
        /// This works from the table written last before the caret. For each column of that table
        /// that has a FactorClass, the class is asked for a column in every other used table that
        /// passes the LessOrEqual check. Each pair found becomes an "a.x = b.y" join-condition
        /// item.
        /// </summary>
        public void GenerateCompletionJoinCondition()
        {
            var lastWrittenTable = FindLastWrittenTable();
            if (lastWrittenTable != null)
            {
                var lastWrittenData = lastWrittenTable.TableData;
                foreach (var table in _analyser.UsedTables)
                {
                    // This is a reference comparison of analyser items. Tables with no TableData
                    // are skipped.
                    if (table != lastWrittenTable && !lastWrittenTable.LessOrEqual(table))
                    {
                        var data = table.TableData;
                        if (data != null)
                        {
                            foreach (var col in lastWrittenData.GetColumns())
                            {
                                var fClass = col.FactorClass;
                                if (fClass != null)
                                {
                                    var colSecond = fClass.ColumnOf(data);
                                    if (colSecond != null)
                                    {
                                        string scrText = String.Format("{0}.{1}={2}.{3}", lastWrittenTable.Alias ?? lastWrittenData.Name, col.ColumnName, table.Alias ?? data.Name, colSecond.ColumnName);
                                        // Aliases are used when present, and otherwise names are
                                        // qualified through GetFullName. The text is built with
                                        // the connection's SqlFormat and the provider's format
                                        // settings.
                                        var scrInsert = Project.DatabaseConnection.SqlFormat(_formatProps, "%s.%i = %s.%i", lastWrittenTable.Alias ?? GetFullName(lastWrittenData.FullName), col.ColumnName, table.Alias ?? GetFullName(data.FullName), colSecond.ColumnName);
                                        AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.JoinPririoty, Text = scrText, Insert = scrInsert, ImagePath = "/Images/joinsmall.png" });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Qualified column items always follow, even when no last-written table was found.
            GenerateColums(true);
        }

        /// <summary>
        /// A table object is built from the last-written table's real table. Each of its columns
        /// that has a FactorClass offers a join to every table or view holding a column of the same
        /// class. For example, a column customer_id joined to customers shows "customers on
        /// customer_id".
        /// </summary>
        public void GenerateCompletionJoins()
        {
            var lastWrittenTable = FindLastWrittenTable();
            if (lastWrittenTable != null && lastWrittenTable.RealTable != null)
            {
                var tableToJoin = new Core.AppObjects.TableAppObject(lastWrittenTable.RealTable);
                foreach (var col in tableToJoin.GetColumns())
                {
                    var fClass = col.FactorClass;
                    if (fClass != null)
                    {
                        foreach (var col2 in fClass.Columns)
                        {
                            var table2 = col2.TableDataAppObject;
                            // A pair is offered only if at least one of the two columns is the
                            // whole primary key of its table.
                            if (table2 != tableToJoin && (table2 is AppObjects.TableAppObject || table2 is AppObjects.ViewAppObject) && ((col.IsWholePrimaryKey || col2.IsWholePrimaryKey)))
                            {
                                string scrText = String.Format("{0} on {1}", table2.Name, col.ColumnName);
                                // The inserted text is the other table's full name followed by an
                                // "on" condition that equates the two columns.
                                var scrInsert = Project.DatabaseConnection.SqlFormat(_formatProps, "%f ^on %s.%i = %f.%i", table2.FullName, lastWrittenTable.Alias ?? GetFullName(tableToJoin.FullName), col.ColumnName, table2.FullName, col2.ColumnName);
                                AddCompletionData(new CompletionData(this) { Priority = Editors.CompletionData.JoinPririoty, Text = scrText, Insert = scrInsert, ImagePath = "/Images/joinsmall.png" });
                            }
                        }
                    }
                }
            }
            // Plain table items follow the join items, subject to GenerateTables' own prefix
            // check.
            GenerateTables();
        }

        /// <summary>
        /// The caret's Line is 1-based, matching what GetLineByNumber expects.
        /// </summary>
        public string GetCurrentLine()
        {
            return _textArea.Document.GetText(_textArea.Document.GetLineByNumber(_textArea.Caret.Line));
        }

        /// <summary>
        /// The parser starts at the caret's zero-based index in the current line and moves
        /// leftward.
        /// </summary>
        public ReverseLineParser GetReverseParser()
        {
            var line = GetCurrentLine();
            return new ReverseLineParser() { m_dialect = _dialect, m_line = line, m_pos = _textArea.Caret.Column - 1 };               
        }

        private DepsName FindPrefix()
        {
            var parser = GetReverseParser();
            return parser.ParseName();
        }

        /// <summary>
        /// One character is consumed before the name is read.
        /// </summary>
        public string FindPartiallyWrittenName()
        {
            var parser = GetReverseParser();
            parser.ConsumeChar();
            return parser.PartiallyWrittenName();
        }

        string[] _reverseWords;

        /// <summary>
        /// Returns addCount + 1 words, nearest first, with whitespace skipped before each one.
        /// Entries may be null, and Test treats a null entry as no match.
        /// </summary>
        public string[] FindReverseWords(int addCount)
        {
            var parser = GetReverseParser();
            parser.JumpWhite();
            var output = new List<string>();
            output.Add(parser.PartiallyWrittenName());
            for (int i = addCount; i > 0; i--)
            {
                parser.JumpWhite();
                output.Add(parser.PartiallyWrittenName());
            }
            return output.ToArray();
        }

        /// <summary>
        /// Compares case-insensitively by ordinal; a null word never matches.
        /// </summary>
        private bool Test(string keyword, int reverseIndex)
        {
            if (_reverseWords[reverseIndex] == null) return false;
            return String.Compare(_reverseWords[reverseIndex], keyword, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public bool IsKeywordContext(string keyword)
        {
            return Test(keyword, 0);
        }

		public bool IsBeforeCursor(string postfix)
		{
			var parser = this.GetReverseParser();
			parser.ConsumeChar();
			return parser.EndsWith(postfix);
		}

        /// <summary>
		/// Test whether the current reverse word finishes with postfix and before that is identifier
        /// </summary>
		public bool IsBeforeCursorAndIdent(string postfix)
		{
			var parser = this.GetReverseParser();
            parser.ConsumeChar();
            parser.PartiallyWrittenName();
			
			return parser.EndsWith(postfix);
		}

        /// <summary>
        /// True when keyword1 and keyword2 are the two nearest words, or when they sit one word
        /// further back so that a word already typed after them still matches.
        /// </summary>
        public bool IsAfterKeywordContext(string keyword1, string keyword2)
        {
            return Test(keyword1, 1) && Test(keyword2, 0) || Test(keyword1, 2) && Test(keyword2, 1);
        }

        /// <summary>
        /// Quotes always when QuoteIdentifiers is set, and otherwise only when the dialect judges
        /// it necessary.
        /// </summary>
        private string GetShortName(string name)
        {
            if (_quoteIdentifiers)
                return _dialect.QuoteIdentifier(name);
            else
                return _dialect.QuoteIdentifierIfNecessary(name);
        }

        /// <summary>
        /// Adds the schema only when qualified names are on and the schema is non-empty. For
        /// example, schema "dbo" with name "Orders" gives "dbo.Orders", each part quoted through
        /// GetShortName.
        /// </summary>
        private string GetFullName(NameWithSchema name)
        {
            if (_qualifiedNames && !StringTool.IsEmpty(name.Schema))
                return GetShortName(name.Schema) + "." + GetShortName(name.Name);
            else
                return GetShortName(name.Name);

        }

        /// <summary>
        /// Only used tables with a known position (Line &gt;= 0) at or before the caret are
        /// considered. Of these, an item replaces the current best whenever best.LessOrEqual(item)
        /// holds, so the latest one wins. Returns null when none qualifies.
        /// </summary>
        public SqlEditorAnalyser.TableItem FindLastWrittenTable()
        {
            SqlEditorAnalyser.TableItem best = null;
            foreach (var item in _analyser.UsedTables)
            {
                if (item.Line >= 0 && item.LessOrEqual(_textArea.Caret.Line - 1, _textArea.Caret.Column))
                {
                    if (best == null || best.LessOrEqual(item))
                    {
                        best = item;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Every keyword set marked for completion adds its keywords, cased by the setting, with
        /// the same text shown and inserted.
        /// </summary>
        public void GenerateKeywords()
        {
            foreach (var set in TeldaVan.Core.Project.ModuleManager.Instance.KeywordSets)
            {
                if (set.UseInCompletion)
                {
                    foreach (var str in set.GetKeywords())
                    {
                        var txt = SqlDumper.GetCasedString(str, _keywordCase);
                        AddCompletionData(new CompletionData(this) { Priority = set.CompletionPriority, Text = txt, Insert = txt, ImagePath = "/Images/sqlsmall.png" });
                    }
                }
            }
        }

        /// <summary>
        /// Each stored procedure is written through a dialect dumper as its full name followed by
        /// every parameter assigned null. The first parameter is preceded by a space and each later
        /// one by a comma.
        /// </summary>
        public void GenerateCompletionProcedures()
        {
            foreach (var proc in Project.DatabaseConnection.CurrentStructure.StoredProcedures)
            {
                var sw = new System.IO.StringWriter();
                var dmp = Project.DatabaseConnection.CreateCurrentDumper(sw, _formatProps);
                dmp.Put("%f", proc.FullName);
                // This switches to commas after the first parameter.
                bool extraComma = false;
                foreach (var param in proc.Parameters)
                {
                    dmp.Put(extraComma ? "," : " ");
                    dmp.Put("%s=^null", param.Name);
                    extraComma = true;
                }
                AddCompletionData(new CompletionData(this) { Text = proc.Name, Insert = sw.ToString(), ImagePath = "/Images/proceduresmall.png" });
            }
        }

        public void GenerateSystemVariables()
        {
            foreach (var set in TeldaVan.Core.Project.ModuleManager.Instance.KeywordSets)
            {
                if (set.IsSystemVariable)
                {
                    foreach (var str in set.GetKeywords())
                    {
                        var txt = SqlDumper.GetCasedString(str, _keywordCase);
                        AddCompletionData(new CompletionData(this) { Priority = set.CompletionPriority, Text = txt, Insert = txt, ImagePath = "/Images/sqlsmall.png" });
                    }
                }
            }
            // Setting PartialName here makes PartialInsert true for any generator called
            // afterwards on this provider.
            PartialName = "@@";
        }

        /// <summary>
        /// Counts the single quotes left of the caret, after one consumed character, and an odd
        /// count means the caret is inside a literal. For example, "a = 'ab" has one quote and
        /// gives true, while "'ab' " gives false. A doubled quote adds two, so it leaves the parity
        /// unchanged.
        /// </summary>
        public bool IsInString()
        {
            var parser = GetReverseParser();
            parser.ConsumeChar();
            int quotesOdd = 0;
            while (parser.AreData)
            {
                if (parser.Current == '\'')
                    quotesOdd++;
                parser.ConsumeChar();
            }
            return quotesOdd % 2 == 1;
        }

        /// <summary>
        /// Scans leftward from the caret for two adjacent '-' characters, so any "--" earlier on
        /// the line counts. Quote characters are not considered.
        /// </summary>
        public bool IsInLineComment()
        {
            bool wasMinus = false;
            var parser = GetReverseParser();
            while (parser.AreData)
            {
                if (parser.Current == '-')
                {
                    if (wasMinus)
                        return true;
                    else
                        wasMinus = true;
                }
                else
                    wasMinus = false;
                parser.ConsumeChar();
            }
            return false;
        }

        /// <summary>
        /// True when the character before the caret is a digit and the run of digits is not
        /// preceded by a letter. For example, "= 42" gives true, while "col42" gives false because
        /// the run follows the letter l.
        /// </summary>
        public bool IsInNumber()
        {
            var parser = GetReverseParser();
            parser.ConsumeChar();
            if (!Char.IsDigit(parser.Current))
                return false;

            while (Char.IsDigit(parser.Current))
                parser.ConsumeChar();
            return !Char.IsLetter(parser.Current);
        }

        /// <summary>
        /// Skips back over letters, digits and underscores, then reports whether a dot comes just
        /// before them. For example, "t.na" gives true and "tna" gives false.
        /// </summary>
        public bool IsDotContext()
        {
            var parser = GetReverseParser();
            parser.ConsumeChar();
            while (Char.IsLetterOrDigit(parser.Current) || parser.Current == '_')
                parser.ConsumeChar();
            return parser.Current == '.';
        }
    }
}
