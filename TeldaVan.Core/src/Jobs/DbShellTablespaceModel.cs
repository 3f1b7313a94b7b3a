/*
 * Lets the user define a tablespace by writing DbShell code in an editable text document; the
 * constructor flag makes it a source or a target. The code is parsed and, when needed, run to
 * produce a dictionary of named data sources or targets, cached by document text in
 * GetDbShellObjects. Item lists and the DbShell source or target for each mapping are all looked
 * up by name in that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Common;
using ICSharpCode.AvalonEdit.Document;
using TeldaVan.Core.Utility;
using DbShell.Core.Runtime;

namespace TeldaVan.Core.Jobs
{
    public class DbShellTablespaceModel : DataTransferTablespaceModel
    {
        public ICSharpCode.AvalonEdit.Document.TextDocument Document { get; set; }

        public DbShellTablespaceModel(DataTransferStep dataTransfer,bool isTarget) : base(dataTransfer)
        {
            IsTarget = isTarget;
            IsSource = !isTarget;
            
            Document = new TextDocument();
            Document.TextChanged += Document_TextChanged;
        }

        /// <summary>
        /// The object cache is not cleared here; GetDbShellObjects reloads once it sees different
        /// text.
        /// </summary>
        void Document_TextChanged(object sender, EventArgs e)
        {
            NotifyChangedTablespace(true);
            DataTransfer.Modify();
        }

        public bool IsTarget { get; private set; }
        public bool IsSource { get; private set; }

        /// <summary>
        /// Setting this replaces the document text and so also raises TextChanged.
        /// </summary>
        [XmlElem]
        public string DbShellCode
        {
            get
            {
                return this.Document.Text;
            }
            set
            {
                this.Document.Text = value;
            }
        }

        public override string TypeName
        {
            get { return "DbShell"; }
        }

        public override string ToString()
        {
            return "DbShell";
        }

        /// <summary>
        /// Empty text yields null; a parse failure is rethrown carrying DBSH-00173 and the original
        /// message.
        /// </summary>
        private object LoadDbShellObject()
        {
            if (string.IsNullOrEmpty(this.Document.Text))
                return null;
            try
            {
                return ShellLoader.LoadString(this.Document.Text);
            }
            catch (Exception ex)
            {
                throw new Exception("DBSH-00173 Error loading DbShell step: " + ex.Message);
            }
        }

        /// <summary>
        /// If the parsed object is itself a data source on the source side, or a data target on the
        /// target side, it becomes the single entry "data". Otherwise it runs as a script with the
        /// empty dictionary bound to "tablespace", and whatever the script stores there is
        /// returned. Example: code yielding one source object on a source tablespace exports one
        /// item named "data".
        /// </summary>
        private Dictionary<string,object> LoadDbShellObjects()
        {
            var objs = new Dictionary<string, object>();
            var obj = LoadDbShellObject();
            if (obj == null)
            {
                return objs;
            }
            // case: DbShell code returns datasource directly
            if (IsSource && obj is DbShell.Common.ITabularDataSource)
            {
                objs["data"] = obj;
                return objs;
            }
            if (IsTarget && obj is DbShell.Common.ITabularDataTarget)
            {
                objs["data"] = obj;
                return objs;
            }
            // case: DbShell code returns reference (i.e. dictionary) to tablespace objects
            var runner = new ShellRunner();
            runner.LoadObject(obj, null);
            TeldaVanScripting.InitializeContext(runner.Context);
            runner.Context.SetVariable("tablespace", objs);
            runner.Run();
            return objs;        
        }
        
        private string _lastDocumentText = null;
        private Dictionary<string, object> _lastDbShellObjects = null;

        /// <summary>
        /// Reloads, and reruns scripts, only when the text differs from the last successful load;
        /// if loading throws, the previous cache and text stay, so the next call retries.
        /// </summary>
        public Dictionary<string, object> GetDbShellObjects()
        {
            if (_lastDocumentText == Document.Text)
                return _lastDbShellObjects;
            _lastDbShellObjects = LoadDbShellObjects();
            _lastDocumentText = Document.Text;
            return _lastDbShellObjects;
        }


        /// <summary>
        /// Sources are found by the mapping's InputName and targets by its OutputName; an absent
        /// name gives null. fileNameOverride is not used.
        /// </summary>
        public override ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            var objs = GetDbShellObjects();
            if (objs.ContainsKey(map.InputName))
                return (ITabularDataSource)objs[map.InputName];
            return null;
        }

        public override ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, DbShell.Core.CopyTable copy)
        {
            var objs = GetDbShellObjects();
            if (objs.ContainsKey(map.OutputName))
                return (ITabularDataTarget)objs[map.OutputName];
            return null;
        }

        /// <summary>
        /// One item per dictionary key, used for both exported and imported items, so both sides
        /// list the same names.
        /// </summary>
        private List<TablespaceItem> GetDbShellItems()
        {
            return GetDbShellObjects().Select(x=> new TablespaceItem(DataTransfer) {
                Name = x.Key,
                SimpleName = x.Key,
                Image = "/Images/filesmall.png"
            } ).ToList();
        }

        public override DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return new DbShellTablespaceSource(mapping, null, this);
        }

        public override DataTransferSource CreateSource(string inputName)
        {
            return new DbShellTablespaceSource(null, inputName, this);
        }

        public override DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            return new DbShellTablespaceTarget(mapping, this);
        }

        public override List<TablespaceItem> ExportedItems
        {
            get
            {
                return GetDbShellItems();
            }
        }

        public override List<TablespaceItem> ImportedItems
        {
            get
            {
                return GetDbShellItems();
            }
        }

        public override string InfoText
        {
            get { return "Tablespace defined manually using DbShell XAML language. Suitable in special cases for expert users."; }
        }
    }
}
