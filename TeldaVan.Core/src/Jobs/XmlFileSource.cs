/*
 * Lets a data transfer read XML files. XmlFileProperties carries one switch, AllowMoreTables: when
 * off, each file is analysed as a single table; when on, each collection found becomes its own
 * table named after the file item and the collection. AnalyseInputFile stores the read
 * instructions for every item it produces, keyed by item name, and CreateDbShellSource looks them
 * up to build an XmlReader, so an item must be analysed before a source can be created for it.
 */
using TeldaVan.Core.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using DbShell.Driver.Common.Structure;
using System.IO;
using DbShell.Spatial;
using DotSpatial.Projections;
using DbShell.Common;
using DbShell.Core;

namespace TeldaVan.Core.Jobs
{
    public class XmlFileProperties : ViewModelBase
    {
        bool _allowMoreTables;
        [XmlElem]
        public bool AllowMoreTables
        {
            get
            {
                return _allowMoreTables;
            }
            set
            {
                _allowMoreTables = value;
                NotifyChanged("AllowMoreTables");
            }
        }
    }

    public class XmlSourceTablespace : FileSourceTablespaceModel
    {
        /// <summary>
        /// Filled only by AnalyseInputFile; analysing the same item name again replaces its entry.
        /// </summary>
        private Dictionary<string, System.Collections.Generic.List<XmlReadInstructions>> _instructionsByItemName = new Dictionary<string, System.Collections.Generic.List<XmlReadInstructions>>();

        [XmlSubElem]
        public XmlFileProperties XmlProps { get; private set; }

        public override string ToString()
        {
            return "XML file(s)";
        }
        public XmlSourceTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
            XmlProps = new XmlFileProperties();
            XmlProps.PropertyChanged += XmlProps_PropertyChanged;
        }

        void XmlProps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyChangedTablespace(true);
            DataTransfer.Modify();
            // Also raises change notifications for ImportAllFilesEnabled and
            // AllowNativeAllFilesEnabled so bound views re-read them.
            NotifyChanged("ImportAllFilesEnabled");
            NotifyChanged("AllowNativeAllFilesEnabled");
        }

        public override object Settings
        {
            get { return XmlProps; }
        }

        public override string DialogFilter
        {
            get { return "XML files (.xml)|*.xml"; }
        }
        public override string TypeName
        {
            get
            {
                return "XmlFileSource";
            }
        }

        public override string Summary
        {
            get
            {
                if (Files.Count == 1)
                    return "XML file: " + Files[0].FileName;
                else
                    return string.Format("{0} XML files", Files.Count);
            }
        }



        public override string ShortSummary
        {
            get
            {
                if (Files.Count == 1)
                    return Path.GetFileName(Files[0].FileName);
                else
                    return string.Format("{0} XML files", Files.Count);
            }
        }
        public override bool SupportsNativeAllFiles
        {
            get
            {
                // Native all-files handling is offered only in single-table mode.
                return !XmlProps.AllowMoreTables;
            }
        }

        public override System.Collections.Generic.List<TablespaceItem> AnalyseInputFile(FileSourceItem item)
        {
            System.Collections.Generic.List<TablespaceItem> res = new System.Collections.Generic.List<TablespaceItem>();
            var instrs = XmlTableAnalyser.AnalyseFile(item.FileName, !XmlProps.AllowMoreTables);
            if (!XmlProps.AllowMoreTables)
            {
                CreateDbShellSource(item.FileName);
                res.Add(new TablespaceItem(DataTransfer)
                {
                    Name = item.Name,
                    SimpleName = item.SimpleName,
                    Image = "/Images/filesmall.png",
                    SourceItem = item,
                    Structure = XmlTableAnalyser.GetRowFormat(instrs),
                });
                // In single-table mode the whole instruction list is stored under the item's own
                // name.
                _instructionsByItemName[item.Name] = instrs;
            }
            else
            {
                // For example, item "orders" with collections "order" and "line" yields
                // "orders/order" and "orders/line", each with a one-element instruction list.
                foreach (var instr in instrs)
                {
                    var structure = XmlTableAnalyser.GetRowFormat(new System.Collections.Generic.List<XmlReadInstructions>() { instr });
                    res.Add(new TablespaceItem(DataTransfer)
                    {
                        Name=item.Name+"/"+instr.CollectionName,
                        SimpleName = instr.CollectionName,
                        Image = "/Images/filesmall.png",
                        SourceItem = item,
                        Structure = structure,
                    });
                    _instructionsByItemName[item.Name + "/" + instr.CollectionName] = new System.Collections.Generic.List<XmlReadInstructions>() { instr };
                }
            }

            return res;
        }

        public override ITabularDataSource CreateDbShellSource(TablespaceItem item, string fileNameOverride = null)
        {
            // The dictionary indexer throws KeyNotFoundException for an item that was never
            // analysed.
            var instr = _instructionsByItemName[item.Name];
            // An override replaces only the file path; the instructions still come from the
            // analysis.
            return new DbShell.Core.XmlReader() { File = fileNameOverride??item.SourceItem.FileName, Instructions = instr };
        }

        public override string InfoText
        {
            get { return "One or more XML files"; }
        }
    }
}
