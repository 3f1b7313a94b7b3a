/*
 * Diagram document whose text is the XML of a DiagramDesignerModel. GetEditorText saves the
 * designer under a Diagram root element, and SetEditorText clears and reloads it and then marks
 * the document unmodified. The add and remove methods work through the designer and then notify
 * UsedTables and AvailableTables, which are recomputed on each read from the boxes and Structure.
 * When the structure changes, boxes left unresolved at load look up their tables again. Closing
 * sends a message so that windows tied to this diagram close.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.Diagrams
{
    /// <summary>
    /// Diagram document (.dia): tables of a database drawn with their foreign keys. The file holds
    /// the XML of the drawing surface (Designer).
    /// </summary>
    public class DiagramViewModel : TextFileViewModel
    {
        public DiagramDesignerModel Designer { get; private set; }

        public DiagramViewModel()
        {
            // The designer gets this instance as Owner. It calls Modify on it when items change
            // and reads Structure from it when filling boxes.
            Designer = new DiagramDesignerModel(this);
        }

        /// <summary>
        /// The structure of the diagram's connection, or of the current one.
        /// </summary>
        public DatabaseInfo Structure
        {
            // Falls back to the current structure when the connection, its database connection or
            // its structure is null; the result can still be null.
            get { return RelatedConnection?.DbConn?.Structure ?? DatabaseConnection.CurrentStructure; }
        }

        public List<DiagramTable> Tables
        {
            get { return Designer.Tables; }
        }

        public List<NameWithSchema> UsedTables
        {
            // Boxes without a resolved table are left out; names are sorted by their text.
            get { return Tables.Where(x => x.Table != null).Select(x => x.Table.FullName).OrderBy(x => x.ToString()).ToList(); }
        }

        /// <summary>
        /// Tables of the structure that are not in the diagram yet.
        /// </summary>
        public List<NameWithSchema> AvailableTables
        {
            get
            {
                if (Structure == null)
                    return new List<NameWithSchema>();
                var used = UsedTables;
                return Structure.Tables.Select(x => x.FullName).Where(x => !used.Contains(x)).OrderBy(x => x.ToString()).ToList();
            }
        }

        /// <summary>
        /// Both lists are derived, so they are notified after every change of the boxes.
        /// </summary>
        void ChangedTables()
        {
            NotifyChanged("UsedTables");
            NotifyChanged("AvailableTables");
        }

        public void AddTables(IEnumerable<TableDataAppObject> tables, Point? pt = null)
        {
            Designer.AddTables(tables, pt);
            ChangedTables();
        }

        public void AddTables(IEnumerable<NameWithSchema> names, Point? pt)
        {
            if (Structure == null)
                return;
            // Unknown names give null, which AddTableInfos skips along with tables already drawn;
            // a null point leaves placement to the view.
            Designer.AddTableInfos(names.Select(x => Structure.FindTable(x)).ToList(), pt);
            ChangedTables();
        }

        public void AddAllTables()
        {
            // AvailableTables is read once, so every structure table not yet drawn is added with
            // automatic placement.
            AddTables(AvailableTables, null);
        }

        /// <summary>
        /// Adds the tables that the foreign keys of the given tables refer to.
        /// </summary>
        public void AddReferencedTables(IEnumerable<DiagramTable> tables)
        {
            if (Structure == null)
                return;
            // A table referenced by several keys is added once, because each new box is found by
            // FindTable before the next entry. AddTableInfos then draws the foreign keys to the
            // new boxes.
            var refs = tables.Where(x => x.Table != null).SelectMany(x => x.Table.ForeignKeys).Select(x => Structure.FindTable(x.RefTableFullName)).ToList();
            Designer.AddTableInfos(refs, null);
            ChangedTables();
        }

        public void RemoveTables(IEnumerable<NameWithSchema> names)
        {
            // ToList resolves all names to boxes before any box is removed.
            foreach (var table in names.Select(x => Designer.FindTable(x)).Where(x => x != null).ToList())
                Designer.RemoveTableBase(table);
            ChangedTables();
        }

        public void RemoveAllTables()
        {
            foreach (var table in Designer.TablesBase)
                Designer.RemoveTableBase(table);
            ChangedTables();
        }

        public override string Extension
        {
            get { return "dia"; }
        }

        public override string GeneratedPrefix
        {
            get { return "Diagram"; }
        }

        public override string Image
        {
            get { return "/Images/diagramsmall.png"; }
        }

        protected override string DialogFilter
        {
            get { return "Diagrams (*.dia)|*.dia"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new DiagramProjectItem(DatabaseProject.Instance);
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<DiagramProjectItem>();
        }

        public override string GetEditorText()
        {
            // The designer writes its items under the Diagram root element.
            var xml = XmlTool.CreateDocument("Diagram");
            Designer.SaveToXml(xml.DocumentElement);
            using (var sw = new StringWriter())
            {
                xml.Save(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Replaces the drawing with the one in the text; loading is no user change.
        /// </summary>
        public override void SetEditorText(string value)
        {
            // Items are cleared first, so blank text gives an empty diagram, and malformed XML
            // throws after the clear.
            Designer.Items.Clear();
            if (!string.IsNullOrWhiteSpace(value))
            {
                var xml = new XmlDocument();
                xml.LoadXml(value);
                Designer.LoadFromXml(xml.DocumentElement);
            }
            ChangedTables();
            // Called last because clearing and loading trigger the designer's Modify call on this
            // document.
            Unmodify();
        }

        /// <summary>
        /// Boxes loaded before the structure was there find their tables now.
        /// </summary>
        public override void HandleStructureChanged()
        {
            base.HandleStructureChanged();
            // Only unresolved boxes are refilled, looked up by their saved name with
            // FindTableLike.
            foreach (var table in Tables.Where(x => x.Table == null))
                table.FillFromDatabase();
            ChangedTables();
        }

        public override void Close()
        {
            base.Close();
            // Sent after the base close; receivers compare the message's Diagram with their own.
            Messenger.Default.Send(new CloseDiagramWindowMessage(this));
        }
    }
}
