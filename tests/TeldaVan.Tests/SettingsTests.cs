/*
 * Tests three areas: user settings persisted in one shared settings file, a package unpacking its
 * zip only into its own items folder, and ModuleManager recognising module scripts and replacing
 * add-ons. Each settings class reads and writes the real UserSettingsProvider.SettingsFile, so
 * those tests run inside WithSettingsFile. A new settings instance reads the current file, which
 * is how the round trips are checked.
 */
using System;
using System.IO;
using System.IO.Compression;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using Xunit;

namespace TeldaVan.Tests
{
    public class SettingsTests
    {
        /// <summary>Runs the action against the user's settings file and puts the file back as it was.</summary>
        static void WithSettingsFile(Action action)
        {
            var file = UserSettingsProvider.SettingsFile;
            // The whole file is kept in memory. Null means no file existed, so the finally deletes
            // whatever the action created; it also restores the file when an assertion inside the
            // action fails.
            var saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                action();
            }
            finally
            {
                if (saved != null)
                    File.WriteAllBytes(file, saved);
                else
                    File.Delete(file);
            }
        }

        [Fact]
        public void OptionsAreSavedAndReadBack()
        {
            WithSettingsFile(() =>
            {
                var sql = new SqlSettings { IdentifierCase = CharacterCase.Upper, KeywordCase = CharacterCase2.Lower, Indentation = 2 };
                sql.Save();
                var editor = new EditorSettings { AutoSaveInterval = TimeSpan.FromSeconds(90) };
                editor.Save();
                var general = new GeneralSettings { OpenMainWindowOnStartup = true };
                general.Save();

                // Three classes are saved one after another into the same file, and each must
                // still read back its own values. QuoteIdentifiers was never set, and it comes
                // back true.
                var sql2 = new SqlSettings();
                Assert.Equal(CharacterCase.Upper, sql2.IdentifierCase);
                Assert.Equal(CharacterCase2.Lower, sql2.KeywordCase);
                Assert.Equal(2, sql2.Indentation);
                Assert.True(sql2.QuoteIdentifiers);
                Assert.Equal(TimeSpan.FromSeconds(90), new EditorSettings().AutoSaveInterval);
                Assert.True(new GeneralSettings().OpenMainWindowOnStartup);

                // Clearing IdentifierCase and saving stores the null, while the Indentation of 2
                // saved earlier stays.
                sql2.IdentifierCase = null;
                sql2.Save();
                Assert.Null(new SqlSettings().IdentifierCase);
                Assert.Equal(2, new SqlSettings().Indentation);
            });
        }

        [Fact]
        public void DamagedSettingsFileGivesDefaults()
        {
            WithSettingsFile(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsProvider.SettingsFile));
                // The XML is left unclosed, and reading it gives defaults instead of failing: no
                // identifier case, StartUpper keywords, indentation 4 and copy command
                // "with_headers". Saving over the damaged file then works normally.
                File.WriteAllText(UserSettingsProvider.SettingsFile, "<Settings><SqlSettings>");
                var sql = new SqlSettings();
                Assert.Null(sql.IdentifierCase);
                Assert.Equal(CharacterCase2.StartUpper, sql.KeywordCase);
                Assert.Equal(4, sql.Indentation);
                Assert.Equal("with_headers", new DataGridSettings().SelectedCopyCommandId);

                sql.Indentation = 8;
                sql.Save();
                Assert.Equal(8, new SqlSettings().Indentation);
            });
        }

        [Fact]
        public void PackageUnpacksOnlyIntoItsFolderAndServesItsItems()
        {
            var pkg = new PackageConfig { UniqueName = "tv_tests1_" + Guid.NewGuid().ToString("N") };
            try
            {
                using (var zip = ZipFile.Open(pkg.ZipDataFile, ZipArchiveMode.Create))
                {
                    using (var w = new StreamWriter(zip.CreateEntry("report.sql").Open()))
                        w.Write("select 1");
                    // An entry named "../escaped.sql" would land in PackagesDirectory if its path
                    // were followed. UnpackZip is expected to leave only report.sql in
                    // ItemsFolder.
                    using (var w = new StreamWriter(zip.CreateEntry("../escaped.sql").Open()))
                        w.Write("select 2");
                }
                pkg.UnpackZip();

                Assert.Equal(new[] { Path.Combine(pkg.ItemsFolder, "report.sql") }, Directory.GetFiles(pkg.ItemsFolder));
                Assert.False(File.Exists(Path.Combine(Directories.PackagesDirectory, "escaped.sql")));
                // The package's project uses ItemsFolder as its project folder, so the unpacked
                // files are served as its items.
                Assert.Equal(pkg.ItemsFolder, pkg.Project.ProjectFolder);
                Assert.Equal("select 1", Assert.IsType<SqlScriptProjectItem>(pkg.Project.Items["report.sql"]).Content);
            }
            finally
            {
                pkg.Uninstall();
                // Removes escaped.sql in case it was written, so a failing run leaves nothing
                // behind in the shared packages directory.
                File.Delete(Path.Combine(Directories.PackagesDirectory, "escaped.sql"));
            }
            // Uninstall must remove both the items folder and the zip data file.
            Assert.False(Directory.Exists(pkg.ItemsFolder) || File.Exists(pkg.ZipDataFile));
        }

        /// <summary>
        /// An XAML-style namespace that maps element names to the DbShellApi types; it is appended
        /// to each test script's root element.
        /// </summary>
        const string Api = " xmlns=\"clr-namespace:TeldaVan.Core.DbShellApi;assembly=TeldaVan.Core\"";

        [Theory]
        [InlineData("<Module" + Api + " />", true)]
        [InlineData("<Module" + Api + "><DatabaseRiskLevel Name=\"Production\" Level=\"3\" /></Module>", true)]
        [InlineData("<DatabaseRiskLevel" + Api + " Name=\"Production\" />", false)]
        [InlineData("<Module" + Api + ">", false)]
        [InlineData("<NoSuchCommand" + Api + " />", false)]
        public void ModuleScriptsAreRecognised(string script, bool isModule)
        {
            // Expected: a Module root, empty or with children, is a module. A non-Module root,
            // unclosed XML or an unknown element name is not.
            Assert.Equal(isModule, ModuleManager.IsModule(script));
        }

        [Fact]
        public void AddonWithTheSameIdReplacesTheEarlierOne()
        {
            // A later add-on with the same AddonId replaces the earlier one in its place, so Test
            // gives way to Production. Entries without an AddonId are all kept, duplicates
            // included.
            var modules = new ModuleManager();
            modules.Add(new DatabaseRiskLevel { Name = "Test", AddonId = "risk" });
            modules.Add(new DatabaseRiskLevel { Name = "Production", AddonId = "risk" });
            modules.Add(new DatabaseRiskLevel { Name = "Dev" });
            modules.Add(new DatabaseRiskLevel { Name = "Dev" });
            Assert.Equal(new[] { "Production", "Dev", "Dev" }, modules.DatabaseRiskLevels.ConvertAll(x => x.Name));
        }
    }
}
