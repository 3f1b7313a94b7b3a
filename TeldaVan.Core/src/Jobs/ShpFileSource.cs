/*
 * Lets a data transfer read shape files. ShpFileProperties holds the options, a file identifier
 * flag and a projection name from DotSpatial's world geographic systems, and ShpSourceTablespace
 * exposes each selected file as two tables, data and vertex. The generated DbShell prolog opens
 * each file under the name "shp:" plus its path, the readers for data or vertex items refer to
 * that same name, and the epilog closes it, so readers are only usable between the two.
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
    public class ShpFileProperties : ViewModelBase
    {
        bool _addFileIdentifier;
        [XmlElem]
        public bool AddFileIdentifier
        {
            get
            {
                return _addFileIdentifier;
            }
            set
            {
                _addFileIdentifier = value;
                NotifyChanged("AddFileIdentifier");
            }
        }


        public System.Collections.Generic.List<string> Projections
        {
            get
            {
                // Names of the world geographic coordinate systems known to DotSpatial, rebuilt on
                // each read.
                return KnownCoordinateSystems.Geographic.World.Names.ToList();
            }
        }

        [XmlElem]
        public string Projection { get; set; } = "WGS1984";
    }

    public class ShpSourceTablespace : FileSourceTablespaceModel
    {
        [XmlSubElem]
        public ShpFileProperties ShpProps { get; private set; }

        public override string ToString()
        {
            return "Shape file(s)";
        }
        public ShpSourceTablespace(DataTransferStep dataTransfer)
            : base(dataTransfer)
        {
            ShpProps = new ShpFileProperties();
            ShpProps.PropertyChanged += ShpProps_PropertyChanged;
        }

        void ShpProps_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any option change refreshes the tablespace and marks the transfer modified.
            NotifyChangedTablespace(true);
            DataTransfer.Modify();
        }

        public override object Settings
        {
            get { return ShpProps; }
        }

        public override string DialogFilter
        {
            get { return "Shape files (.shp)|*.shp"; }
        }
        public override string TypeName
        {
            get
            {
                return "ShpFileSource";
            }
        }

        public override string Summary
        {
            get
            {
                // With one file the full path is shown; otherwise the count, so no files give "0
                // SHP files".
                if (Files.Count == 1)
                    return "SHP file: " + Files[0].FileName;
                else
                    return string.Format("{0} SHP files", Files.Count);
            }
        }



        public override string ShortSummary
        {
            get
            {
                if (Files.Count == 1)
                    return Path.GetFileName(Files[0].FileName);
                else
                    return string.Format("{0} SHP files", Files.Count);
            }
        }

        public override void GenerateDbShellProlog(Batch batch, string fileNameOverride = null)
        {
            // The base prolog gets no override; each file gets its own ShpOpen. With an override,
            // every open reads that same path but keeps its own name, so files a.shp and b.shp
            // with override x.shp open x.shp twice as shp:a.shp and shp:b.shp.
            base.GenerateDbShellProlog(batch, null);
            foreach(var f in Files)
                batch.Commands.Add(new ShpOpen() { Name = "shp:" + f.FileName, File = fileNameOverride??f.FileName, DataFormat = DataFormat, Projection = ShpProps.Projection,
                    AddFileIdentifier = ShpProps.AddFileIdentifier
                });
        }

        public override void GenerateDbShellEpilog(Batch batch, string fileNameOverride = null)
        {
            base.GenerateDbShellEpilog(batch, null);
            // Closes every handle opened by the prolog, using the same names.
            foreach (var f in Files)
                batch.Commands.Add(new ShpClose() { Name = "shp:" + f.FileName });
        }

        public override System.Collections.Generic.List<TablespaceItem> AnalyseInputFile(FileSourceItem item)
        {
            System.Collections.Generic.List<TablespaceItem> res = new System.Collections.Generic.List<TablespaceItem>();
            // The flag is applied before GetDataStructure so the reported data structure matches
            // the chosen option.
            ShapeFileModel model = ShapeFileModel.OpenFile(item.FileName);
            model.AddFileIdentifier = ShpProps.AddFileIdentifier;
            try
            {
                // An item named "roads" yields "roads/data" and "roads/vertex"; the vertex
                // structure comes from the reader type, not from the file.
                res.Add(new TablespaceItem(DataTransfer)
                {
                    Name = string.Format("{0}/data", item.Name),
                    SimpleName = "data",
                    Image = "/Images/filesmall.png",
                    SourceItem = item,
                    Structure = model.GetDataStructure()
                });
                res.Add(new TablespaceItem(DataTransfer)
                {
                    Name = string.Format("{0}/vertex", item.Name),
                    SimpleName = "vertex",
                    Image = "/Images/filesmall.png",
                    SourceItem = item,
                    Structure = ShapeFileVertexReader.GetStructure(ShpProps.AddFileIdentifier)
                });
            }
            finally
            {
                // Closed in finally, so the file is released even when reading its structure
                // throws.
                model.Close();
            }
            return res;
        }

        public override ITabularDataSource CreateDbShellSource(TablespaceItem item, string fileNameOverride = null)
        {
            // Readers refer to the handle opened in the prolog by name, which is why no file path
            // or override is used here; any other item name gives null.
            if (item.SimpleName == "data")
                return new ShpDataReader() { Name = "shp:" + item.SourceItem.FileName };
            if (item.SimpleName == "vertex")
                return new ShpVertexReader() { Name = "shp:" + item.SourceItem.FileName };
            return null;
        }

        public override string InfoText
        {
            get { return "One or more Shape files"; }
        }
    }
}
