/*
 * Tests SQL generation against the SQL Server dumper: a table's set of "Generate SQL" templates, a
 * procedure's EXECUTE template, and parsing and building backup table names. Each SQL test writes
 * through a dumper into a StringWriter and asserts on substrings or trimmed lines of the output.
 * The table test uses the database from ChangeSetTests.CreateDb, which must hold a Person table
 * with an Id primary key and a foreign key on OwnerId referencing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbShell.Core.Runtime;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.SqlServer;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Utility;
using Xunit;

namespace TeldaVan.Tests
{
    public class SqlTemplateTests
    {
        // J10: the table's "Generate SQL" templates (found as AppObject.GetSqlTemplates finds them) written as T-SQL;
        // TRUNCATE drops the referencing foreign key first and recreates it after
        [Fact]
        public void TableTemplatesWriteTsql()
        {
            var db = ChangeSetTests.CreateDb();
            var obj = new TableAppObject(db.Structure.FindTableLike(null, "Person"));
            var ctx = new ShellContext(null);
            var set = new HashSet<ISqlGenerator>();
            obj.GetSqlTemplates(set, ctx);
            // The names are sorted ordinally so the check does not depend on HashSet enumeration
            // order; exactly these seven templates must be present.
            Assert.Equal(new[] { "CHANGE SCHEMA", "CREATE", "CREATE REFERENCES", "DROP", "DROP REFERENCES", "RENAME", "TRUNCATE" },
                set.Select(x => x.DisplayName).OrderBy(x => x, StringComparer.Ordinal));
            // Each call builds a fresh writer and dumper, so the returned text holds only the
            // named template's SQL; First throws if no template has that name.
            Func<string, string> sql = name =>
            {
                var sw = new StringWriter();
                var factory = SqlServerDatabaseFactory.Instance;
                var dmp = factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, new SqlFormatProperties()), new SqlFormatProperties());
                set.First(x => x.DisplayName == name).GenerateSql(dmp, obj, ctx);
                return sw.ToString();
            };
            Assert.Contains("CREATE TABLE [Person]", sql("CREATE"));
            Assert.Contains("PRIMARY KEY ([Id])", sql("CREATE"));
            var truncate = sql("TRUNCATE");
            // IndexOf gives -1 when text is missing, so drop >= 0 together with drop < trunc < add
            // also proves that the other two pieces exist and come in this order. The whole script
            // is the failure message.
            int drop = truncate.IndexOf("DROP CONSTRAINT [FK_Pet_0]"), trunc = truncate.IndexOf("TRUNCATE TABLE [Person]"), add = truncate.IndexOf("FOREIGN KEY ([OwnerId]) REFERENCES [Person]");
            Assert.True(drop >= 0 && drop < trunc && trunc < add, truncate);
        }

        // J10: a procedure's EXECUTE template passes each parameter, not commented out
        [Fact]
        public void ProcedureExecuteTemplatePassesItsParameters()
        {
            var proc = new StoredProcedureInfo(new DatabaseInfo()) { FullName = new NameWithSchema("dbo", "AddPet"), CreateSql = "CREATE PROCEDURE AddPet" };
            proc.Parameters.Add(new ParameterInfo { Name = "@owner", DataType = "int" });
            proc.Parameters.Add(new ParameterInfo { Name = "@name", DataType = "nvarchar(50)" });
            var sw = new StringWriter();
            var factory = SqlServerDatabaseFactory.Instance;
            new StoredProcedureAppObject(proc).GeneratePredefinedSqlTemplate("EXECUTE", factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, new SqlFormatProperties()), new SqlFormatProperties()));
            // Splitting on '\n' and trimming each line ignores any '\r' and indentation.
            var lines = sw.ToString().Split('\n').Select(x => x.Trim()).ToList();
            // An int parameter gets the placeholder 0, an nvarchar gets '', and each is followed
            // by its declared type as a comment; the second parameter's line starts with a comma.
            Assert.Contains("@owner = 0 -- int", lines);
            Assert.Contains(",@name = '' -- nvarchar(50)", lines);
        }

        // J13: backup table naming (name_bak_yyyyMMdd_HHmmss in the source schema) and recognising backups by name
        [Theory]
        [InlineData("Orders_bak_20200305_140709", "Orders", true)]
        [InlineData("a_bak_b_bak_20200305_140709", "a_bak_b", true)]
        [InlineData("Orders_bak_20201305_140709", null, false)]
        [InlineData("Orders_bak_2020", null, false)]
        [InlineData("Orders", null, false)]
        public void BackupNamesAreRecognised(string name, string table, bool isBackup)
        {
            // TryParse returns null for a name that is not a backup: the cases reject month 13, a
            // cut-off timestamp and a name with no suffix. For "a_bak_b_bak_…", only the final
            // suffix is stripped, which leaves "a_bak_b".
            var info = TableBackupInfo.TryParse(new NameWithSchema("dbo", name));
            Assert.Equal(isBackup, info != null);
            if (info == null)
                return;
            Assert.Equal(new NameWithSchema("dbo", table), info.Table);
            // Round trip: building a name from the parsed table and time must reproduce the input
            // exactly, in the same schema.
            Assert.Equal(new NameWithSchema("dbo", name), TableBackupInfo.CreateBackupName(info.Table, info.BackupTime));
        }
    }
}
