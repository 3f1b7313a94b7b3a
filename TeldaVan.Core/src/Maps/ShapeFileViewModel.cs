/*
 * Presents a shapefile as a document with a data grid and a map. The constructor starts LoadFile,
 * which opens the file on a worker thread with the WGS 1984 coordinate system, then builds the
 * grid over that model and the map from its shapes, and announces both. The map shows every shape
 * when ShowAllShapesInMap is on. Otherwise it shows only the shapes whose index appears in the
 * last column of the selected grid rows, and it is rebuilt when that flag or the selection
 * changes. Two commands hand the file path to the database import and related-data-sync tools.
 */
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Spatial;
using DotSpatial.Data;
using DotSpatial.Projections;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace TeldaVan.Core.Maps
{
    public class ShapeFileViewModel : DocumentViewModel
    {

        public override string HeaderText => System.IO.Path.GetFileName(_file);

        string _file;
        ShapeFileModel _shapeFileModel;
        FileDataViewModel _dataModel;
        MapModel _mapModel;

        public override string Image => "/Images/shapefile_small.png";

        public FileDataViewModel DataModel { get { return _dataModel; } }
        public MapModel MapModel { get { return _mapModel; } }

        public System.Windows.Input.ICommand ImportIntoDbCommand { get; private set; }
        public System.Windows.Input.ICommand SynchronizeIntoDbCommand { get; private set; }

        public ShapeFileViewModel(string file)
        {
            _file = file;
            // LoadFile is async void, so the constructor returns before DataModel and MapModel
            // exist; both stay null until their change notifications fire.
            LoadFile();


            ImportIntoDbCommand = new RelayCommand(
                (p) => ImportIntoDb());
            // This command can only execute when the license includes the related_data_sync
            // feature.
            SynchronizeIntoDbCommand = new RelayCommand(
                (p) => SynchronizeIntoDb(),
                (p) => Licensing.HasFeature("related_data_sync"));

   
        }
        void SynchronizeIntoDb()
        {
            var vm = new RelatedDataSyncViewModel();
            // The file is registered as a shapefile source before the window opens, so the model
            // handed to the new window already holds it.
            var src = vm.Step.ChooseSource<ShpSourceTablespace>();
            src.Files.Add(new FileSourceItem(src)
            {
                FileName = _file
            });
            src.OnAddedFile();

            MainWindowModel.Instance.NewRelatedDataSyncWindow(
                initRdsText: null, model: vm, allowReuse: false);
        }
        void ImportIntoDb()
        {
            // The setup callback chooses a database as the target and this file as the shapefile
            // source.
            DataTransferStep.ShowImportExport((step) =>
            {
                step.ChooseTarget<DatabaseDataTransferTablespace>();
                var src = step.ChooseSource<ShpSourceTablespace>();
                src.Files.Add(
                    new FileSourceItem(src)
                    {
                        FileName = _file
                    });
                src.OnAddedFile();

                return true;
            });
        }

        private async void LoadFile()
        {
            try
            {
                SetWaitMessage("Loading shape file");
                // Opening the file runs off the calling thread; the lines after the await continue
                // on the captured context.
                await Task.Run(() => DoLoadFile());
                _dataModel = new FileDataViewModel(new ShpDataReader()
                {
                    ModelOverride = _shapeFileModel
                }, HeaderText);
                _mapModel = new MapModel(GetGeoObjects(), null);
                // The handler is attached only after the map exists, because it rebuilds the map.
                _dataModel.SelectionChanged += _dataModel_SelectionChanged;
                NotifyChanged(nameof(DataModel));
                NotifyChanged(nameof(MapModel));
            }
            finally
            {
                // Runs even when opening throws, so the wait message is cleared in every case.
                ClearWaitMessage();
            }
        }

        void DoLoadFile()
        {
            _shapeFileModel = ShapeFileModel.OpenFile(
                _file, KnownCoordinateSystems.Geographic.World.WGS1984);
        }

        void _dataModel_SelectionChanged(object sender, EventArgs e)
        {
            // When all shapes are shown, the selection has no effect on the map, so no rebuild is
            // needed.
            if (!ShowAllShapesInMap)
                ReloadMap();
        }

        void ReloadMap()
        {
            // A new MapModel replaces the old one instead of being updated; bindings pick it up
            // through the property notification.
            _mapModel = new MapModel(GetGeoObjects(), null);
            NotifyChanged(nameof(MapModel));
        }

        List<GeoObject> GetGeoObjects()
        {
            var info = new List<GeoObject>();

            // Points is the fallback for every header type other than Polygon and PolyLine.
            var geoType = GeoObjectType.Points;
            Shapefile shape = _shapeFileModel.Shape;

            if (shape.Header.ShapeType == ShapeType.Polygon)
                geoType = GeoObjectType.Polygon;
            if(shape.Header.ShapeType == ShapeType.PolyLine)
                geoType = GeoObjectType.Linestring;

            for (var shapeIndex = 0; shapeIndex < shape.ShapeIndices.Count; ++shapeIndex)
            {
                // The last grid column of a row is read as its shape index; selecting rows whose
                // last cells hold 0 and 3 maps only shapes 0 and 3.
                if (ShowAllShapesInMap || 
                    _dataModel.SelectedRows.Any(x =>
                            shapeIndex == (int)x.Cells[_dataModel.Structure.ColumnCount - 1].Value))
                {
                    var shapeRng = shape.ShapeIndices[shapeIndex];
                    var i = 0;
                    // Each part of a multi-part shape becomes its own GeoObject; i counts the
                    // parts within the current shape.
                    foreach (var partRng in shapeRng.Parts)
                    {
                        var obj = new GeoObject();
                        obj.GeoType = geoType;
                        if (geoType == GeoObjectType.Linestring)
                            obj.LineWidth = 3;


                        for (int j = 0; j < partRng.NumVertices; j++)
                        {

                            // Vertex stores two doubles per vertex, so vertex n is read from slots
                            // 2n and 2n+1; for a part starting at vertex 4, j = 1 reads slots 10
                            // and 11.
                            var lat = shape.Vertex[(partRng.StartIndex + j) * 2];
                            var lon = shape.Vertex[(partRng.StartIndex + j) * 2 + 1];

                            obj.Points.Add(new GeoPoint(lon, lat));
                            // Every part after the first one of a shape gets a red background.
                            if (i > 0)
                                obj.Background = "Red";
                        }
                        ++i;
                        info.Add(obj);
                    }
                }
            }


            return info;
        }

        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        bool _showAllShapesInMap;
        /// <summary>
        /// Setting the flag rebuilds the map immediately.
        /// </summary>
        public bool ShowAllShapesInMap { get { return _showAllShapesInMap; } set { _showAllShapesInMap = value; NotifyChanged(nameof(ShowAllShapesInMap)); ReloadMap(); } }

        /// <summary>
        /// The models are closed null-safely because Close can run before LoadFile has created
        /// them.
        /// </summary>
        public override void Close()
        {
            base.Close();
            _dataModel?.Close();
            _shapeFileModel?.Close();
        }

        public override DocumentConnectionMode ConnectionMode
        {
            get
            {
                // The document works on a file alone and needs no database connection.
                return DocumentConnectionMode.NoConnection;
            }
        }
    }
}
