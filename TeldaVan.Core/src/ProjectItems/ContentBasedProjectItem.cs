/*
 * Base for project items whose payload is a single text file. Load and Save first run the base
 * logic and then read or write Content at ContentPath. DeleteFiles removes that file as well.
 * PropertiesFilePath is null, so these items have no separate properties file.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using System.IO;

namespace TeldaVan.Core.ProjectItems
{
    public abstract class ContentBasedProjectItem : ProjectItemBase
    {
        public virtual string Content { get; set; }

        public ContentBasedProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        /// <summary>
        /// If the content file is missing, Content keeps whatever value it already had; no
        /// exception is raised.
        /// </summary>
        public override void Load()
        {
            base.Load();
            if (File.Exists(ContentPath))
            {
                using(var rd = new StreamReader(ContentPath))
                {
                    Content = rd.ReadToEnd();
                }
            }
        }
        /// <summary>
        /// The whole file is overwritten with Content. A null Content writes an empty file.
        /// </summary>
        public override void Save()
        {
            base.Save();
            using (var wr = new StreamWriter(ContentPath))
            {
                wr.Write(Content);
            }
        }
        public override void DeleteFiles()
        {
            base.DeleteFiles();
            if (File.Exists(ContentPath))
            {
                File.Delete(ContentPath);
            }
        }

        /// <summary>
        /// Makes the written file this item of the project under the given name; its text is saved
        /// into the project folder.
        /// </summary>
        public void AddToProject(string fileName, string name)
        {
            // The source file is read in full before the name is set and the item is added, so a
            // read failure throws before the project changes.
            Content = File.ReadAllText(fileName);
            Name = name;
            Project.AddProjectItem(this);
        }

        /// <summary>
        /// By default the content lives at the item's own FullPath; subclasses may override this to
        /// point elsewhere.
        /// </summary>
        public virtual string ContentPath
        {
            get { return FullPath; }
        }

        public override string PropertiesFilePath
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the item belongs to a project that has a Package.
        /// </summary>
        public bool IsPackageContent
        {
            get
            {
                return Project != null && Project.Package != null;
            }
        }

    }
}
