/*
 * Checks that a table copied from a database into a CDL file inside a project folder comes back,
 * after the project is reloaded, as a CDL table item. That item's app object must read the same
 * columns and rows. The first project instance is disposed before a second one loads the same
 * project file, so the item must be found by a fresh scan of the folder rather than from memory.
 */
using System.IO;
using System.Linq;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Runtime;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using Xunit;

namespace TeldaVan.Tests
{
    public class LocalStorageTests
    {
        [Fact]
        public void TableSavedToLocalStorageIsReadBackFromTheProject()
        {
            var db = LocalDbTests.CreateDb("CREATE TABLE People (Id INTEGER, Name TEXT); INSERT INTO People VALUES (1, 'Ann'), (2, 'Bob');");
            var file = ProjectTests.NewProjectFile();
            using (var project = DatabaseProject.Create(file))
            {
                // The target file sits inside ProjectFolder, which is what lets the later Load
                // pick it up as a project item.
                IRunnable copy = new CopyTable
                {
                    Source = new Table { Name = "People", Connection = db.ProviderString },
                    Target = new CdlFile { Name = Path.Combine(project.ProjectFolder, "People.cdl") },
                };
                copy.Run(new ShellContext(null));
            }
            using (var project = DatabaseProject.Load(file))
            {
                // Item keys are the lower-cased file names, so "People.cdl" is looked up as
                // "people.cdl", while the app object's Name keeps the original casing.
                var item = Assert.IsType<CdlTableProjectItem>(project.Items["people.cdl"]);
                var storage = Assert.IsType<CdlTableAppObject>(item.CreateAppObject());
                Assert.Equal("People.cdl", storage.Name);
                Assert.Equal(new[] { "Id", "Name" }, storage.Source.GetRowFormat(new ShellContext(null)).Columns.Select(c => c.Name));
                // The table was filled with two rows, so the reader yields Ann (column 1 is Name),
                // then Bob, then reports no more rows.
                using (var reader = storage.Source.CreateReader(new ShellContext(null)))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("Ann", reader.GetValue(1)?.ToString());
                    Assert.True(reader.Read());
                    Assert.False(reader.Read());
                }
            }
        }
    }
}
