/*
 * Represents a SQL script file in the project: it lazily parses the script's prolog, exposes
 * view-like scripts as portable view objects, and keeps repeater data in a companion ".rep" file
 * that is saved, loaded and renamed together with the script.
 */
using TeldaVan.Core.AppObjects;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Utility;
using SysProcess=System.Diagnostics.Process;
using System.IO;

namespace TeldaVan.Core.ProjectItems
{
    public class SqlScriptProjectItem : ContentBasedProjectItem
    {
        SqlProlog _prolog;
        string _prologForContent = null;
        public SqlScriptProjectItem(Project.DatabaseProject project) : base(project)
        {
        }

        public string SqlFileName => FullPath;

        public override string Extension
        {
            get { return "sql"; }
        }

        public string RepFileName => FullPath + ".rep";

        public string RepCsvFileName => FullPath + ".rep.csv";

        public SqlProlog Prolog
        {
            get
            {
                // The parsed prolog is cached together with the content it was parsed from and is
                // rebuilt only when Content no longer equals that text by value.
                if (_prologForContent != Content)
                {
                    _prolog = new SqlProlog(Content);
                    _prologForContent = Content;
                }
                return _prolog;
            }
        }

        public PortableViewAppObject AsPortableView
        {
            get
            {
                // Only scripts whose prolog marks them as a view or system view get a portable
                // view object, and a new object is created on each access.
                if (Prolog.IsView || Prolog.IsSysView)
                {
                    return new AppObjects.PortableViewAppObject(this);
                }
                else
                {
                    return null;
                }
            }
        }

        protected override void RenameProjectItemFile(string oldFile, string newFile)
        {
            base.RenameProjectItemFile(oldFile, newFile);
            // The companion ".rep" and ".rep.csv" files are moved after the script itself, and
            // only if they exist.
            if (File.Exists(oldFile + ".rep"))
                File.Move(oldFile + ".rep", newFile + ".rep");
            if (File.Exists(oldFile + ".rep.csv"))
                File.Move(oldFile + ".rep.csv", newFile + ".rep.csv");
        }

        public override void Save()
        {
            base.Save();
            if (RepeaterData != null)
            {
                RepeaterData.SaveToFile(RepFileName);
            }
            else
            {
                // Without repeater data, an old repeater file is removed so the next Load does not
                // bring it back.
                SqlScriptRepeaterData.DeleteRepeaterFile(RepFileName);
            }
        }

        public override void Load()
        {
            base.Load();
            // If no repeater file exists, RepeaterData keeps whatever value it already had.
            if (File.Exists(RepFileName))
            {
                RepeaterData = SqlScriptRepeaterData.LoadFromFile(RepFileName);
            }
        }

        public SqlScriptRepeaterData RepeaterData;

        public override AppObject CreateAppObject()
        {
            return new SqlScriptAppObject(this);
        }
    }
}
