/*
 * Covers how a DatabaseProject lives on disk. Create writes a project file beside a folder of item
 * files, and Load rebuilds the Items dictionary by scanning that folder. SaveAs, UpdateProject,
 * autosave recovery, workspaces and favorites all work on top of that folder. Most tests dispose
 * one instance and then load the same file again, so the assertions check what reached disk rather
 * than in-memory state. Items are keyed by lower-cased file name, while each item's Name keeps its
 * original casing. One test also covers StoredConnection switching between a typed connection
 * string and separate fields.
 */
using System;
using System.IO;
using System.Linq;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using Xunit;

namespace TeldaVan.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Each call makes a fresh GUID-named directory under the temp path so tests never share
        /// files. It returns the path of test.dbm inside it without creating that file, and nothing
        /// here deletes the directory afterwards.
        /// </summary>
        internal static string NewProjectFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tv_tests1_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "test.dbm");
        }

        [Fact]
        public void LoadTakesItemTypeFromExtensionAndSkipsTheRest()
        {
            var file = NewProjectFile();
            using (var project = DatabaseProject.Create(file))
            {
                var folder = project.ProjectFolder;
                // Expected outcomes: "Query.SQL" loads as a SQL script despite its upper-case
                // extension. "w.dawi.sql", "notes.txt", "sync.rds" and the malformed "broken.fav"
                // are all left out of Items, so only query.sql and the added workspace remain.
                File.WriteAllText(Path.Combine(folder, "Query.SQL"), "select 1");
                File.WriteAllText(Path.Combine(folder, "w.dawi.sql"), "select 2");
                File.WriteAllText(Path.Combine(folder, "notes.txt"), "text");
                File.WriteAllText(Path.Combine(folder, "sync.rds"), "<RelatedDataSync />");
                File.WriteAllText(Path.Combine(folder, "broken.fav"), "<FavoriteProjectItem>");
                project.AddProjectItem(new WorkspaceProjectItem(project) { Name = "Work.wspace" });
            }

            using (var project = DatabaseProject.Load(file))
            {
                Assert.Equal(new[] { "query.sql", "work.wspace" }, project.Items.Keys.OrderBy(x => x));
                var sql = Assert.IsType<SqlScriptProjectItem>(project.Items["query.sql"]);
                Assert.Equal("Query.SQL", sql.Name);
                Assert.Equal("select 1", sql.Content);
                Assert.IsType<WorkspaceProjectItem>(project.Items["work.wspace"]);
            }
        }

        [Fact]
        public void SaveAsWritesItemsToTheNewFolderAndUpdateProjectFollowsTheFolder()
        {
            var file = NewProjectFile();
            // copy.dbm sits next to test.dbm. After SaveAs the project folder becomes "copy_files"
            // beside it, taken from the new file name.
            var copy = Path.Combine(Path.GetDirectoryName(file), "copy.dbm");
            using (var project = DatabaseProject.Create(file))
            {
                project.AddProjectItem(new WorkspaceProjectItem(project) { Name = "a.wspace", ConnectionName = "srv" });
                project.SaveAs(copy);
                Assert.Equal(Path.Combine(Path.GetDirectoryName(file), "copy_files"), project.ProjectFolder);
                Assert.True(File.Exists(copy));

                // UpdateProject rescans the current project folder, so deleting a.wspace and
                // adding b.sql leaves b.sql as the only key.
                File.Delete(Path.Combine(project.ProjectFolder, "a.wspace"));
                File.WriteAllText(Path.Combine(project.ProjectFolder, "b.sql"), "select 1");
                project.UpdateProject();
                Assert.Equal(new[] { "b.sql" }, project.Items.Keys);
            }
            // SaveAs left the original project and its folder untouched, so loading test.dbm still
            // gives a.wspace with its connection name.
            using (var reloaded = DatabaseProject.Load(file))
            {
                Assert.Equal("srv", Assert.IsType<WorkspaceProjectItem>(reloaded.Items["a.wspace"]).ConnectionName);
            }
        }

        [Fact]
        public void SaveAsToTheSameFileKeepsTheProjectFolderFiles()
        {
            var file = NewProjectFile();
            using (var project = DatabaseProject.Create(file))
            {
                var ws = new WorkspaceProjectItem(project) { Name = "a.wspace" };
                project.AddProjectItem(ws);
                File.WriteAllText(ws.LayoutFileName, "<Layout />");
                File.WriteAllText(Path.Combine(project.AutoSaveFolder, "lost.sql"), "select 3");
                // Saving onto the file the project already uses must not clear its folder. The
                // item file, its layout file and the autosaved file all have to survive.
                project.SaveAs(file);
                Assert.True(File.Exists(ws.FullPath));
                Assert.True(File.Exists(ws.LayoutFileName));
                Assert.True(File.Exists(Path.Combine(project.AutoSaveFolder, "lost.sql")));
            }
        }

        // J2 typed connection string: a round trip through typed mode keeps the login
        [Fact]
        public void TypedConnectionStringRoundTripKeepsTheLogin()
        {
            // Entering a string with Integrated Security=true while in connection-string mode sets
            // IntegratedSecurity on return to typed mode. In the second case the string is never
            // edited, so the password survives the round trip and appears in FullConnectionString.
            var windows = new StoredConnection { IntegratedSecurity = false, Server = "srv", Login = "sa", Password = "pw" };
            windows.SpecifyConnectionString = true;
            windows.ConnectionString = "Data Source=srv;Integrated Security=true";
            windows.SpecifyConnectionString = false;
            Assert.True(windows.IntegratedSecurity);

            var sql = new StoredConnection { IntegratedSecurity = false, Server = "srv", Login = "sa", Password = "secret" };
            sql.SpecifyConnectionString = true;
            sql.SpecifyConnectionString = false;
            Assert.Equal("secret", sql.Password);
            Assert.Contains("Password=secret", sql.FullConnectionString);
        }

        [Fact]
        public void OnlyTheFirstInstanceRestoresAutosavedFiles()
        {
            var file = NewProjectFile();
            // Two instances are open on one file at once. Only the first opened is marked as
            // first, and only it restores autosaved files. It returns the count (1 here), adds
            // each file as an item prefixed "restored-" and empties the autosave folder, while the
            // second returns 0.
            using (var first = DatabaseProject.Create(file))
            using (var second = DatabaseProject.Load(file))
            {
                Assert.True(first.IsOpenedAsFirst);
                Assert.False(second.IsOpenedAsFirst);
                File.WriteAllText(Path.Combine(first.AutoSaveFolder, "lost.sql"), "select 3");

                Assert.Equal(0, second.ProcessRecovered());
                Assert.Equal(1, first.ProcessRecovered());

                var item = Assert.IsType<SqlScriptProjectItem>(first.Items["restored-lost.sql"]);
                Assert.Equal("select 3", item.Content);
                Assert.Empty(Directory.GetFiles(first.AutoSaveFolder));
            }
        }

        [Fact]
        public void WorkspacesAreSavedAndTheDefaultOneIsChosen()
        {
            var file = NewProjectFile();
            using (var project = DatabaseProject.Create(file))
            {
                // Flags and DatabaseName are set here and must survive the reload below.
                // DisplayName is the name without its extension ("Other").
                project.AddProjectItem(new WorkspaceProjectItem(project) { Name = "Other.wspace", TemporaryWorkspace = true, SwitchOnConnectionChange = true, DatabaseName = "db1" });
                project.AddProjectItem(new WorkspaceProjectItem(project) { Name = "Default.wspace", HideAllDocuments = true });
            }
            using (var project = DatabaseProject.Load(file))
            {
                Assert.Equal(2, project.Workspaces.Count);
                var other = (WorkspaceProjectItem)project.Items["other.wspace"];
                Assert.True(other.TemporaryWorkspace && other.SwitchOnConnectionChange && !other.HideAllDocuments);
                Assert.Equal("db1", other.DatabaseName);
                Assert.Equal("Other", other.DisplayName);
                // With no layout selected in KeyValueCache, Default.wspace is expected as the
                // default workspace.
                Assert.Same(project.Items["default.wspace"], project.DefaultWorkspaceItem);

                // The selected layout persists into the next load and makes other.wspace the
                // default. The layout and documents files are written so the removal below can be
                // shown to delete them.
                project.KeyValueCache.SelectedLayout = "other.wspace";
                File.WriteAllText(other.LayoutFileName, "<Layout />");
                File.WriteAllText(other.DocumentsFileName, "<Documents />");
            }
            using (var project = DatabaseProject.Load(file))
            {
                var other = project.DefaultWorkspaceItem;
                Assert.Same(project.Items["other.wspace"], other);

                // Removing the selected workspace deletes its item, layout and documents files,
                // and the default falls back to default.wspace.
                project.RemoveProjectItem(other);
                Assert.False(File.Exists(other.FullPath) || File.Exists(other.LayoutFileName) || File.Exists(other.DocumentsFileName));
                Assert.Same(project.Items["default.wspace"], project.DefaultWorkspaceItem);
            }
        }

        [Fact]
        public void FavoritesAreSavedUnderUniqueNamesAndLoaded()
        {
            var file = NewProjectFile();
            using (var project = DatabaseProject.Create(file))
            {
                // File names come from DisplayName. "My Orders!" becomes "my_orders_.fav", with
                // the space and "!" each turned into "_". The second favorite clashes, so it gets
                // "my_orders_1.fav". AllConnections and AllWorkspaces are not set on the first one
                // and come back true.
                project.AddProjectItem(new FavoriteProjectItem(project) { DisplayName = "My Orders!", ObjectKey = "table:name=Orders", GroupName = "Sales" });
                var limited = new FavoriteProjectItem(project) { DisplayName = "My Orders!", ObjectKey = "view:name=V", Action = "OpenData", AllConnections = false, AllWorkspaces = false };
                limited.Connections.Add("srv1");
                limited.Workspaces.Add("Work");
                project.AddProjectItem(limited);
                Assert.Equal("my_orders_1.fav", limited.Name);
            }
            using (var project = DatabaseProject.Load(file))
            {
                var first = Assert.IsType<FavoriteProjectItem>(project.Items["my_orders_.fav"]);
                Assert.Equal(new object[] { "My Orders!", "table:name=Orders", "Sales", true, true }, new object[] { first.DisplayName, first.ObjectKey, first.GroupName, first.AllConnections, first.AllWorkspaces });
                var limited = Assert.IsType<FavoriteProjectItem>(project.Items["my_orders_1.fav"]);
                Assert.Equal(new object[] { "view:name=V", "OpenData", false, false }, new object[] { limited.ObjectKey, limited.Action, limited.AllConnections, limited.AllWorkspaces });
                Assert.Equal(new[] { "srv1" }, limited.Connections);
                Assert.Equal(new[] { "Work" }, limited.Workspaces);
            }
        }
    }
}
