using System;
using System.Collections.Concurrent;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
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
                // Tab-separated with a header row; "(TAB)" below is how the settings name that
                // delimiter.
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
                // Order matters: the first copy creates and fills "people" from the CSV, and the
                // second reads that table back out to out.csv.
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
                // The output takes the ";" delimiter and keeps the header line.
                Assert.Equal(new[] { "id;name", "1;Anna", "2;Bob" }, File.ReadAllLines(target.Name));
            }
            finally
            {
                // Pooled SQLite connections can keep the database file open. Clearing the pools
                // first lets the directory be deleted.
                SQLiteConnection.ClearAllPools();
                Directory.Delete(dir, true);
            }
        }

        // The step's reload continues on the thread that chose the file, as on the WPF dispatcher.
        [Fact]
        public void DataDuplicatorStepOpensAgainAndKeepsItsLookupColumnOnReload() => DispatcherContext.Run(async () =>
        {
            // J22: a data duplicator step on a chosen file saves and opens again with its tables' settings; choosing its file again keeps them.
            // The step's constructor builds its database chooser, which needs WPF here, so steps are made without it.
            var db = Path.Combine(Path.GetTempPath(), "tv_tests1_" + Guid.NewGuid().ToString("N") + ".locdb");
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                new SQLiteCommand("create table city (id int, code text)", conn).ExecuteNonQuery();
            }
            var step = (DataDuplicatorStep)RuntimeHelpers.GetUninitializedObject(typeof(DataDuplicatorStep));
            step.IsProjectLocalDb = false;
            // Choosing a file raises one Tables change once its tables are read.
            await Reload(step, 1, () => step.SelectedSqliteFile = db);
            step.Tables.Single().Mode = EntityImportMode.Lookup;
            step.Tables.Single().LookupColumn = "code";
            var xml = new XmlDocument().CreateElement("Step");
            step.SaveToXml(xml);

            var loaded = (DataDuplicatorStep)RuntimeHelpers.GetUninitializedObject(typeof(DataDuplicatorStep));
            await Reload(loaded, 2, () => loaded.LoadFromXml(xml)); // the clear, the file's tables
            Assert.Equal(new[] { "id", "code" }, loaded.Tables.Single().Columns);
            Assert.Equal(EntityImportMode.Lookup, loaded.Tables.Single().Mode);
            Assert.Equal("code", loaded.Tables.Single().LookupColumn);
            // Choosing the same file again must keep the lookup column already set.
            await Reload(step, 1, () => step.SelectedSqliteFile = db);
            Assert.Equal("code", step.Tables.Single().LookupColumn);
        });

        /// <summary>
        /// Subscribing before the action means a change raised at once is not missed. The timeout
        /// fails the test instead of hanging it. The handler is never removed, so on a later reload
        /// its count drops below zero and never hits 0 again; it cannot complete its task twice.
        /// </summary>
        static Task Reload(DataDuplicatorStep step, int count, Action action)
        {
            var done = new TaskCompletionSource();
            step.PropertyChanged += (s, e) => { if (e.PropertyName == "Tables" && Interlocked.Decrement(ref count) == 0) done.SetResult(); };
            action();
            return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        /// <summary>Runs posted continuations one at a time on the calling thread, as the WPF dispatcher does.</summary>
        sealed class DispatcherContext : SynchronizationContext
        {
            /// <summary>
            /// Holds the continuations posted to this context until the loop in Run executes them.
            /// </summary>
            readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public static void Run(Func<Task> body)
            {
                var context = new DispatcherContext();
                var previous = Current;
                SetSynchronizationContext(context);
                try
                {
                    var task = body();
                    // Once the body's task ends, the queue is closed, so the loop below stops.
                    task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
                    foreach (var (d, state) in context._queue.GetConsumingEnumerable())
                        d(state);
                    // Rethrows any failure of the body, so an exception fails the test.
                    task.GetAwaiter().GetResult();
                }
                finally
                {
                    // Puts back the caller's context even when the body throws.
                    SetSynchronizationContext(previous);
                }
            }
        }
    }
}
