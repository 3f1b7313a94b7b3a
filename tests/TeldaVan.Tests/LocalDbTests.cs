using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TeldaVan.Core;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Utility;
using Xunit;

namespace TeldaVan.Tests
{
    /// <summary>
    /// Split, merge and transform of a local DB table. LocalDbTableModel's constructor builds the table's grid document, which
    /// needs WPF here, so the table model and its local DB document are made without constructors and their work methods are
    /// called as the commands call them after the dialog.
    /// </summary>
    public class LocalDbTests
    {
        /// <summary>
        /// Private instance members, reached below through reflection.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        internal static SqliteLocalDatabase CreateDb(string sql)
        {
            var db = new SqliteLocalDatabase(Path.Combine(Path.GetTempPath(), "tv_tests1_" + Guid.NewGuid().ToString("N") + ".locdb"));
            Execute(db, sql);
            db.RequestAnalysis().Wait();
            return db;
        }

        static void Execute(SqliteLocalDatabase db, string sql)
        {
            using (var conn = db.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        static List<string> Rows(SqliteLocalDatabase db, string sql)
        {
            var res = new List<string>();
            using (var conn = db.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        res.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString())));
            }
            return res;
        }

        static void Run(SqliteLocalDatabase db, string table, string method, params object[] args)
        {
            // The objects point at each other: the model through _locDbModel, the document through
            // CurrentTable.
            var document = (LocalDbViewModel)RuntimeHelpers.GetUninitializedObject(typeof(LocalDbViewModel));
            typeof(SqliteDbDocumentModelBase).GetField("_locdb", Private).SetValue(document, db);
            var model = (LocalDbTableModel)RuntimeHelpers.GetUninitializedObject(typeof(LocalDbTableModel));
            typeof(LocalDbTableModel).GetField("_db", Private).SetValue(model, db);
            typeof(LocalDbTableModel).GetField("_table", Private).SetValue(model, db.Structure.FindTableLike(table));
            typeof(LocalDbTableModel).GetField("_locDbModel", Private).SetValue(model, document);
            document.CurrentTable = model;
            try
            {
                typeof(LocalDbTableModel).GetMethod(method, Private).Invoke(model, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper, so tests see the method's own exception.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void SplitWritesOneRowPerPartIntoANewTable()
        {
            var db = CreateDb("CREATE TABLE Tags (Id INTEGER, Names TEXT); INSERT INTO Tags VALUES (1, 'a;b;c'), (2, 'd'), (3, NULL);");
            Run(db, "Tags", "DoSplitData", 1, ";");
            // 'a;b;c' gives three rows and 'd' one. A NULL keeps one row with NULL. The source
            // table keeps its three rows.
            Assert.Equal(new[] { "1|a", "1|b", "1|c", "2|d", "3|NULL" }, Rows(db, "SELECT Id, Names FROM Tags_Splitted"));
            Assert.Equal(3, Rows(db, "SELECT * FROM Tags").Count);
        }

        [Theory]
        [InlineData("Names", ";", true)]
        [InlineData("Names", "", false)]
        [InlineData("Missing", ";", false)]
        [InlineData(null, ";", false)]
        public void SplitRunsOnlyForAChosenColumnAndASeparator(string column, string separator, bool valid)
        {
            // Valid only with a non-empty separator and a column that is in AvailableColumns; a
            // null column fails too.
            var model = new SplitOrMergeDataDialogModel { AvailableColumns = new List<string> { "Id", "Names" }, Column = column, Separator = separator };
            Assert.Equal(valid, model.IsValid);
            Assert.Equal(valid, model.IsOkDialogEnabled);
        }

        [Fact]
        public void MergeFillsCheckedColumnsFromRowsWithTheSameKey()
        {
            var db = CreateDb("CREATE TABLE People (Id INTEGER, Name TEXT, City TEXT); INSERT INTO People VALUES (1, 'Ann', 'x'), (2, 'Bob', 'y');"
                + "CREATE TABLE Cities (Id INTEGER, City TEXT); INSERT INTO Cities VALUES (1, 'Oslo');"
                + "CREATE TABLE Other (Code INTEGER, City TEXT); INSERT INTO Other VALUES (1, 'Rome');");
            // Only Id is a checked key. Cities matches Ann by Id, while Other has no Id column and
            // adds nothing. Bob finds no match and his City becomes NULL instead of keeping 'y'.
            var model = new MergeDataFromOtherTablesDialogModel
            {
                KeyColumns = new List<CheckableItemModel> { new CheckableItemModel { Name = "Id", IsChecked = true }, new CheckableItemModel { Name = "Name" } },
                ValueColumns = new List<CheckableItemModel> { new CheckableItemModel { Name = "City", IsChecked = true } },
                Tables = new List<CheckableItemModel> { new CheckableItemModel { Name = "Cities", IsChecked = true }, new CheckableItemModel { Name = "Other", IsChecked = true } },
            };
            Run(db, "People", "DoMergeData", model);
            Assert.Equal(new[] { "1|Ann|Oslo", "2|Bob|NULL" }, Rows(db, "SELECT * FROM People ORDER BY Id"));
        }

        [Fact]
        public void TransformPipesEveryCellThroughTheProgram()
        {
            var db = CreateDb("CREATE TABLE Words (Id INTEGER, Word TEXT); INSERT INTO Words VALUES (1, 'abc'), (2, NULL), (3, 'Xy');");
            // tr maps a-z to A-Z, so 'abc' becomes 'ABC' and NULL stays NULL. The test needs
            // /usr/bin/tr to exist.
            Run(db, "Words", "DoTransformData", new TransformCellDataDialogModel { Column = "Word", Program = "/usr/bin/tr", Arguments = "a-z A-Z" });
            Assert.Equal(new[] { "1|ABC", "2|NULL", "3|XY" }, Rows(db, "SELECT * FROM Words ORDER BY Id"));

            // A program that can't be started leaves the data as it was and raises no exception.
            Run(db, "Words", "DoTransformData", new TransformCellDataDialogModel { Column = "Word", Program = "/no/such/program" });
            Assert.Equal(new[] { "1|ABC", "2|NULL", "3|XY" }, Rows(db, "SELECT * FROM Words ORDER BY Id"));
        }
    }
}
