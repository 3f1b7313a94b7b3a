using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using Xunit;

namespace TeldaVan.Tests
{
    /// <summary>
    /// Each test makes its own database file through CreateDb, so tests share no rows and can run
    /// in any order.
    /// </summary>
    public class ChangeSetTests
    {
        /// <summary>
        /// Counts ApplyChangeSet calls, so a test can check that edits reached the attached client.
        /// </summary>
        class Client : IChangeSetClient
        {
            public int Applied;
            public void ApplyChangeSet() { Applied++; }
            public void BeforeSaveChangeSet() { }
            public void SaveChangeSet() { }
        }

        /// <summary>A SQLite file (Person with a primary key, Tag without one), analysed by the program's local database.</summary>
        internal static SqliteLocalDatabase CreateDb(string sql = null)
        {
            // A new GUID in the name gives each call its own SQLite file; two tests never open the
            // same database.
            var file = Path.Combine(Path.GetTempPath(), "tv_tests2_" + Guid.NewGuid().ToString("N") + ".db");
            var db = new SqliteLocalDatabase(file);
            using (var conn = db.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql ?? "CREATE TABLE Person (Id INTEGER PRIMARY KEY, Name TEXT);"
                    + "CREATE TABLE Tag (Code VARCHAR(10), Label VARCHAR(50), Picture BLOB);"
                    + "CREATE TABLE Pet (Id INTEGER PRIMARY KEY, OwnerId INTEGER REFERENCES Person(Id), Name TEXT);"
                    + "INSERT INTO Person VALUES (1, 'Ann'), (2, 'Bob');";
                cmd.ExecuteNonQuery();
            }
            // The analysis must finish before Structure is read, or FindTableLike would not find
            // the new tables.
            db.RequestAnalysis().Wait();
            return db;
        }

        /// <summary>The grid's select of a table; automatic joins off, as the project (WPF) is not reachable here.</summary>
        internal static TableDataDisplay Display(TableInfo table, SqliteLocalDatabase db)
        {
            return new TableDataDisplay(table, new ColumnLayoutProjectItem(null) { DisableAutomaticJoins = true }, null, db);
        }

        static string Scalar(SqliteLocalDatabase db, string sql)
        {
            return Convert.ToString(db.DoExecuteScalar(sql));
        }

        // J6: grid edits (update, delete, insert) compiled by the program, dumped with DumpSql, run in one transaction
        [Fact]
        public void GridEditsBecomeCommittedDml()
        {
            var db = CreateDb();
            var person = db.Structure.FindTableLike(null, "Person");
            var display = Display(person, db);
            var client = new Client();
            var model = new ChangeSetClientModel();
            model.AttachClient(client, true);
            model.Recompile(client, display.GetColumnInfos(), db.Structure, db.DatabaseFactory);
            var compiled = model.GetCompiledModel(client);
            var table = new CdlTable(person);
            // SQLite hands INTEGER values back as Int64, so grid rows are built with long keys
            // (1L) to match what the grid holds.
            var ann = new CdlRow(table, new object[] { 1L, "Ann" });
            var bob = new CdlRow(table, new object[] { 2L, "Bob" });
            int nameIndex = display.GetColumnInfos().FindIndex(x => x.TableColumnName == "Name");

            Assert.True(compiled.CanBeUpdated(ann, nameIndex));
            // Two edits of one cell leave a single update item, and the later value wins: the
            // script writes "Anne", not "Anna".
            compiled.UpdateValue(ann, nameIndex, "Anna");
            compiled.UpdateValue(ann, nameIndex, "Anne");
            Assert.Single(model.ChangeSet.Updates);
            // Deleting the same row twice still leaves one delete item.
            compiled.DeleteRow(person.FullName, bob);
            compiled.DeleteRow(person.FullName, bob);
            Assert.Single(model.ChangeSet.Deletes);
            var ins = compiled.AddRow(person.FullName);
            // Index 0 is the first added row of the table, the one AddRow returned, so the value
            // shows up in ins.Values[0].
            compiled.UpdateAddedValue(person.FullName, 0, "Name", "Cyril");
            Assert.Equal("Cyril", ins.Values[0].Value);
            Assert.True(client.Applied > 0);

            var sw = new StringWriter();
            // The dumped script is run as text on a fresh connection, so the checks below see only
            // what the generated SQL did.
            model.ChangeSet.DumpSql(db.CreateDumper(sw), db.Structure);
            using (var conn = db.OpenConnection())
            using (var runner = new DbCommandsRunner(conn, sw.ToString()))
            {
                runner.Run();
            }
            Assert.Equal("Anne", Scalar(db, "SELECT Name FROM Person WHERE Id = 1"));
            // Convert.ToString turns the Int64 count into "0".
            Assert.Equal("0", Scalar(db, "SELECT COUNT(*) FROM Person WHERE Id = 2"));
            Assert.Equal("1", Scalar(db, "SELECT COUNT(*) FROM Person WHERE Name = 'Cyril'"));
        }

        // J6 key detection: primary key, all comparable columns when there is none (SQLite's rowid only if in the results),
        // null key values and computed columns are not editable
        [Fact]
        public void KeyDetectionDecidesWhatCanBeUpdated()
        {
            var db = CreateDb();
            var tag = db.Structure.FindTableLike(null, "Tag");
            var person = db.Structure.FindTableLike(null, "Person");
            var tagInfos = Display(tag, db).GetColumnInfos();
            var model = new ChangeSetClientModel();
            var compiled = new ChangeSetCompiledModel(model);
            compiled.Recompile(tagInfos, db.Structure, db.DatabaseFactory);
            // Values follow Tag's columns in order: Code, Label, Picture.
            var row = new CdlRow(new CdlTable(tag), new object[] { "a", "x", new byte[] { 1 } });
            int label = tagInfos.FindIndex(x => x.TableColumnName == "Label");
            Assert.True(compiled.CanBeUpdated(row, label));
            compiled.UpdateValue(row, label, "y");
            // the blob is not comparable, so it takes no part in the key
            Assert.Equal(new[] { "Code", "Label" }, model.ChangeSet.Updates[0].Conditions.ConvertAll(x => x.Column));

            // a result lacking one comparable column of a keyless table can't address one row
            compiled.Recompile(tagInfos.GetRange(1, 2), db.Structure, db.DatabaseFactory);
            Assert.False(compiled.CanBeUpdated(new CdlRow(new CdlTable(tag), new object[] { "x", null }), 0));

            // a null key value or a computed column is not editable
            var personInfos = new List<CdlDataColumnInfo>(Display(person, db).GetColumnInfos());
            // The added info has no table column behind it and sits at index 2, matching the third
            // value of the rows below.
            personInfos.Add(new CdlDataColumnInfo());
            compiled.Recompile(personInfos, db.Structure, db.DatabaseFactory);
            var nullKey = new CdlRow(new CdlTable(person), new object[] { null, "Ann", 1 });
            var good = new CdlRow(new CdlTable(person), new object[] { 1L, "Ann", 1 });
            Assert.False(compiled.CanBeUpdated(nullKey, 1));
            Assert.False(compiled.CanBeUpdated(good, 2));
            Assert.True(compiled.CanBeUpdated(good, 1));
        }

        // J6: reverting a row removes its update and its delete from the shared change set
        [Fact]
        public void RevertRowChangesDropsTheRowsItems()
        {
            var db = CreateDb();
            var person = db.Structure.FindTableLike(null, "Person");
            var client = new Client();
            var model = new ChangeSetClientModel();
            model.Recompile(client, Display(person, db).GetColumnInfos(), db.Structure, db.DatabaseFactory);
            var compiled = model.GetCompiledModel(client);
            var ann = new CdlRow(new CdlTable(person), new object[] { 1L, "Ann" });
            var bob = new CdlRow(new CdlTable(person), new object[] { 2L, "Bob" });
            compiled.UpdateValue(ann, 1, "Anna");
            compiled.UpdateValue(bob, 1, "Bobby");
            compiled.DeleteRow(person.FullName, ann);
            // Reverting Ann must drop both her update and her delete, while Bob's update stays.
            compiled.RevertRowChanges(person.FullName, ann);
            Assert.Empty(model.ChangeSet.Deletes);
            Assert.Single(model.ChangeSet.Updates);
            Assert.Single(compiled.Updates);
            // Shows that the one update left is Bob's, not Ann's.
            Assert.True(compiled.Updates[0].EvalCondition(bob));
        }
    
        // J6 key rule: a number key whose text depends on the culture still addresses its own row
        [Fact]
        public void NumberKeyIsMatchedWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 1.5 prints as "1,5". The key must still match the stored REAL value.
            // The old culture comes back in finally so other tests keep theirs.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Both rows share the label 'x', so only the key can tell them apart.
                var db = CreateDb("CREATE TABLE Price (Amount REAL PRIMARY KEY, Label TEXT);INSERT INTO Price VALUES (1.5, 'x'), (2.5, 'x');");
                var price = db.Structure.FindTableLike(null, "Price");
                var model = new ChangeSetClientModel();
                var compiled = new ChangeSetCompiledModel(model);
                compiled.Recompile(Display(price, db).GetColumnInfos(), db.Structure, db.DatabaseFactory);
                compiled.UpdateValue(new CdlRow(new CdlTable(price), new object[] { 1.5, "x" }), 1, "y");

                var sw = new StringWriter();
                model.ChangeSet.DumpSql(db.CreateDumper(sw), db.Structure);
                using (var conn = db.OpenConnection())
                using (var runner = new DbCommandsRunner(conn, sw.ToString()))
                {
                    runner.Run();
                }
                Assert.Equal("y", Scalar(db, "SELECT Label FROM Price WHERE Amount = 1.5"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // J6 key rule: a key value that looks like filter syntax (quotes, lists, ranges, NULL) still addresses only its own row
        [Theory]
        [InlineData("say \"hi\"")]
        [InlineData("a,b")]
        [InlineData("NULL")]
        [InlineData("'q'")]
        [InlineData("5-7")]
        [InlineData(">x")]
        public void KeyValuesAreMatchedLiterally(string code)
        {
            var db = CreateDb();
            using (var conn = db.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // The rows '5' and 'a' match parts of "5-7" and "a,b". An update that read the key
                // as a filter would change them too. The parameter stores the test value exactly
                // as given.
                cmd.CommandText = "INSERT INTO Tag VALUES (@c, 'x', NULL), ('other', 'x', NULL), ('5', 'x', NULL), ('a', 'x', NULL)";
                var p = cmd.CreateParameter();
                p.ParameterName = "@c";
                p.Value = code;
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }
            var tag = db.Structure.FindTableLike(null, "Tag");
            var model = new ChangeSetClientModel();
            var compiled = new ChangeSetCompiledModel(model);
            compiled.Recompile(Display(tag, db).GetColumnInfos(), db.Structure, db.DatabaseFactory);
            compiled.UpdateValue(new CdlRow(new CdlTable(tag), new object[] { code, "x", null }), 1, "y");

            var sw = new StringWriter();
            model.ChangeSet.DumpSql(db.CreateDumper(sw), db.Structure);
            using (var conn = db.OpenConnection())
            using (var runner = new DbCommandsRunner(conn, sw.ToString()))
            {
                runner.Run();
            }
            // Exactly one row changed, and it is the row holding the given code.
            Assert.Equal("1", Scalar(db, "SELECT COUNT(*) FROM Tag WHERE Label = 'y'"));
            Assert.Equal(code, Scalar(db, "SELECT Code FROM Tag WHERE Label = 'y'"));
        }
    }
}
