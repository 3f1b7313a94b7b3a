using System;
using System.IO;
using System.Data.SQLite;
using DbShell.Core;
using DbShell.Core.Runtime;
using TeldaVan.Core;
using TeldaVan.Core.Jobs;
using Xunit;

namespace TeldaVan.Tests
{
    public class JobTests
    {
        [Theory]
        [InlineData("DataDuplicator", "DataDuplicator is supported only in PRO version")]
        [InlineData("RelatedDataSync", "RelatedDataSync is supported only in PRO version")]
        [InlineData("NoSuchStep", null)]
        public void JobStepsAreCreatedByTypeBehindTheLicence(string type, string error)
        {
            // J21: a new user (no licence) gets no PRO steps; an unknown type makes no step
            if (error == null)
                Assert.Null(JobStep.CreateStep(type, null));
            else
                Assert.EndsWith(error, Assert.Throws<Exception>(() => JobStep.CreateStep(type, null)).Message);
        }

        [Fact]
        public void CsvToSqliteAndBackUsesTheCsvSettings()
        {
            // J19: the CSV options of the transfer wizard drive a copy into a SQLite table and out again
            var dir = Path.Combine(Path.GetTempPath(), "tv-j19-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "in.csv"), "id\tname\n1\tAnna\n2\tBob\n");
                var db = Path.Combine(dir, "data.locdb");
                var inProps = new CsvFileProperties { Delimiter = "(TAB)" };
                var source = new CsvFile { Name = Path.Combine(dir, "in.csv") };
                inProps.FillCsvFileProps(source);
                var outProps = new CsvFileProperties { Delimiter = ";" };
                var target = new CsvFile { Name = Path.Combine(dir, "out.csv") };
                outProps.FillCsvFileProps(target);
                var table = new Table { Name = "people", Connection = SqliteLocalDatabase.GetProviderString(db) };
                var batch = new Batch();
                batch.Commands.Add(new CopyTable { Source = source, Target = new CreateTable { Name = "people", Connection = table.Connection } });
                batch.Commands.Add(new CopyTable { Source = table, Target = target });

                var runner = new ShellRunner();
                runner.LoadObject(batch, dir);
                runner.Run();

                Assert.Null(runner.Error);
                using (var conn = new SQLiteConnection("Data Source=" + db))
                {
                    conn.Open();
                    var cmd = new SQLiteCommand("select name from people where id = 2", conn);
                    Assert.Equal("Bob", cmd.ExecuteScalar());
                }
                Assert.Equal(new[] { "id;name", "1;Anna", "2;Bob" }, File.ReadAllLines(target.Name));
            }
            finally
            {
                SQLiteConnection.ClearAllPools();
                Directory.Delete(dir, true);
            }
        }
    }
}
