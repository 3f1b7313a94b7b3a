/*
 * Serves as the common base for items stored as files in the database project. Name is a path
 * relative to the project folder, and its lower-cased form is the key in the project's item
 * dictionary. Properties are saved and loaded as XML through XmlTool at PropertiesFilePath.
 * Renaming keeps the dictionary and the file on disk in step, and subclasses extend saving,
 * deletion and file moves for companion files.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.IO;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.ProjectItems
{
    public abstract class ProjectItemBase : ViewModelBase
    {
        public ProjectItemBase(DatabaseProject project)
        {
            Project = project;
        }

        public string Name { get; set; }
        public abstract string Extension { get; }

        public DatabaseProject Project { get; private set; }

        public string NameLower
        {
            get
            {
                if (Name != null) return Name.ToLowerInvariant(); else return null;
            }
        }

        public string FullPath
        {
            get
            {
                if (Name == null)
                    return null;
                return Path.Combine(Project.ProjectFolder, Name);
            }
        }

        public virtual object[] GetNameComponents()
        {
            return null;
        }


        public virtual string PropertiesFilePath => FullPath;

        public virtual void Save()
        {
            if (PropertiesFilePath != null)
                XmlTool.SaveProperties(this, PropertiesFilePath);
        }

        public virtual void Load()
        {
            // Loading is skipped when the file does not exist, which leaves the current property
            // values unchanged.
            if (PropertiesFilePath != null && File.Exists(PropertiesFilePath))
                XmlTool.LoadProperties(this, PropertiesFilePath);
        }

        public virtual void DeleteFiles()
        {
            if (PropertiesFilePath != null)
            {
                File.Delete(PropertiesFilePath);
            }
        }

        public void Rename(string name)
        {
            var oldFile = FullPath;
            // The old key is removed before the name changes because the key is derived from Name;
            // the item is then registered under its new lower-cased key.
            if (NameLower != null)
                Project.Items.Remove(NameLower);
            this.Name = name;
            Project.Items[NameLower] = this;

            // An unnamed item has no old path, so there is no file to move.
            if (oldFile != null && FullPath != null)
            {
                RenameProjectItemFile(oldFile, FullPath);
            }
        }

        /// <summary>
        /// This method is virtual so subclasses can move companion files along with the main file.
        /// </summary>
        protected virtual void RenameProjectItemFile(string oldFile, string newFile)
        {
            File.Move(oldFile, newFile);
        }

        public virtual AppObject CreateAppObject()
        {
            return null;
        }
    }
}
