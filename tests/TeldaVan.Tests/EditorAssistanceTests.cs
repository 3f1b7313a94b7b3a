using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.SqlServer;
using TeldaVan.Core.Editors;
using Xunit;

namespace TeldaVan.Tests
{
    public class EditorAssistanceTests
    {
        static SqlEditorAnalyser Analyse(string sql)
        {
            var factory = new SqlServerDatabaseFactory();
            // The tokens come from the SQL Server parser, so bracketed names like [items] follow
            // its rules.
            var tokens = factory.CreateParsingService().GetAntlrTokenStream(new System.IO.StringReader(sql));
            return new SqlEditorAnalyser(tokens, factory, null);
        }

        [Fact]
        public void UsedTablesAndAliasesAreFound()
        {
            // J33: code completion reads the tables written in the editor text
            var a = Analyse("select * from dbo.orders o, [items] join customers as c on c.id = o.cid\nupdate stock set n = 1");
            Assert.True(a.ParseInput());
            // Each entry is the name parts joined by dots, then a slash and the alias. A table
            // without an alias ends in a bare slash, and brackets are dropped.
            Assert.Equal(new[] { "dbo.orders/o", "items/", "customers/c", "stock/" },
                a.UsedTables.Select(x => string.Join(".", x.Parts) + "/" + x.Alias));
        }

        [Theory]
        [InlineData("select  from t", 7, SqlEditorAnalyser.CodeContext.Column)]
        [InlineData("select a from ", 14, SqlEditorAnalyser.CodeContext.Table)]
        [InlineData("select a from dbo.", 18, SqlEditorAnalyser.CodeContext.Table)]
        [InlineData("select a from t ", 16, SqlEditorAnalyser.CodeContext.None)]
        [InlineData("update t set ", 13, SqlEditorAnalyser.CodeContext.ColumnWithoutQualifier)]
        [InlineData("update t set a = ", 17, SqlEditorAnalyser.CodeContext.Column)]
        [InlineData("insert into t (", 15, SqlEditorAnalyser.CodeContext.ColumnWithoutQualifier)]
        [InlineData("select 1; ", 10, SqlEditorAnalyser.CodeContext.None)]
        public void ContextAtCaretIsJudged(string sql, int column, SqlEditorAnalyser.CodeContext expected)
        {
            Assert.Equal(expected, Analyse(sql).GetContext(0, column));
        }

        [Fact]
        public void ReplacementEditsRewriteTheDictionary()
        {
            // J33: the replace-macro editor keeps the connection's replacements in step
            var dct = new Dictionary<string, string> { ["$a"] = "1", ["$b"] = "2" };
            var editor = new ReplacementsEditor(dct);
            // Renaming $a to $x moves its value to the new key. The added item has a value but no
            // name, so it never reaches the dictionary, and RemoveAt(1) drops $b. Only "$x=1" is
            // left.
            editor[0].Name = "$x";
            editor.Add(new ReplacementsEditor.ReplacementItem());
            editor[2].Value = "no name";
            editor.RemoveAt(1);
            Assert.Equal(new[] { "$x=1" }, dct.Select(x => x.Key + "=" + x.Value));
        }
    }
}
