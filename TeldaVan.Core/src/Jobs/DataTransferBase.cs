/*
 * Models how one input maps to one output in a data transfer step and turns that model into
 * runtime column maps. A DataTransferMapping owns a list of DataTransferMappingColumn entries and
 * gets its Source and Target from the step's tablespace models. FillDefaultColumns and
 * CreateDefaultColumn supply default entries, and CreateColummnMap converts the entries through
 * CreateMap. For fixed targets, each DataTransferFixedMappingColumn wraps one target column and
 * edits the shared Columns list, so skipping or unskipping a column removes or adds entries there.
 * The _loaded flag holds back change signals and target updates until the constructor has
 * finished.
 */
namespace TeldaVan.Core.Jobs
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Windows;
    using System.Windows.Input;
    using DbShell.Common;
    using DbShell.Core;
    using DbShell.Driver.Common.Utility;
    using DbShell.Driver.Common.Structure;
    using System;
    using TeldaVan.Core.Utility;

    /// <summary>
    /// Holds the column list for one input with its paired Source and Target objects, and keeps the
    /// fixed-target grid, the output list and the runtime map in line with that list.
    /// </summary>
    public class DataTransferMapping : ViewModelBase
    {
        [XmlElem]
        public string InputName { get; set; }
        [XmlElem]
        public string InputImage { get; set; }
        
        public DataTransferStep DataTransfer { get; private set; }

        public ICommand AddCommand { get; private set; }
        public ICommand ResetDefaultColumnsCommand { get; private set; }

        private string _outputName;
        [XmlElem]
        public string OutputName
        {
            get => _outputName;
            set
            {
                // When this mapping is the step's _singleMapping, the new name is also passed to
                // SetBrowsedSingleOutputName, even before the mapping is loaded; calling
                // SetOutputName directly skips that hand-off.
                SetOutputName(value);
                if (DataTransfer._singleMapping == this)
                {
                    DataTransfer.SetBrowsedSingleOutputName(_outputName);
                }                
            }
        }

        public void SetOutputName(string value)
        {
            _outputName = value;
            // While the constructor runs, including LoadFromXml, _loaded is false, so
            // Target.ChangedOutput and the change signals wait until the mapping is fully built.
            if (!_loaded)
            {
                return;
            }

            Target.ChangedOutput();
            NotifyChanged("OutputName");
            NotifyChangedColumns();
        }

        public void NotifyChangedColumns()
        {
            NotifyChanged("OutputColumns");
            NotifyChanged("FixedColumns");
        }

        private bool _isChecked;
        [XmlElem]
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                NotifyChanged("IsChecked");
            }
        }


        private bool _isDetail = false;
        public bool IsDetail
        {
            get => _isDetail;
            set
            {
                _isDetail = value;
                if (!_loaded)
                {
                    return;
                }
                // Toggling details changes what OutputColumns, FixedColumns and DetailsText
                // return, so all of them are signalled.
                NotifyChanged("IsDetail");
                NotifyChanged("DetailsText");
                NotifyChangedColumns();
            }
        }

        public ICommand ShowDetailsCommand { get; private set; }

        public DataTransferMapping(DataTransferStep dataTransfer, string inputName, bool isDetail = false, string outputName = null, XmlElement xml = null)
        {
            // The fields are written directly so that no setter logic runs before DataTransfer,
            // Target and Source exist.
            _isDetail = isDetail;
            _outputName = outputName;
            Columns = new List<DataTransferMappingColumn>();
            InputName = inputName;
            IsChecked = true;
            ShowDetailsCommand = new RelayCommand(p => ShowDetails());

            AddCommand = new RelayCommand(p => AddColumn(p.ToString()));
            ResetDefaultColumnsCommand = new RelayCommand(p => ResetDefaultColumns());

            // DataTransfer must be set before the step's tablespace models build Target and Source
            // for this mapping, and both must exist before columns are loaded or defaulted.
            DataTransfer = dataTransfer;
            Target = DataTransfer.Target.CreateTarget(this);
            Source = DataTransfer.Source.CreateSource(this);
            // Columns come either from saved XML or from default name matching; saved columns are
            // not merged with defaults.
            if (xml != null)
            {
                LoadFromXml(xml);
            }
            else
            {
                FillDefaultColumns();
            }

            // Setting _loaded last turns on the change signals in SetOutputName and IsDetail.
            _loaded = true;
        }

        /// <summary>
        /// Rebuilds the list from scratch, so manual edits are dropped.
        /// </summary>
        private void ResetDefaultColumns()
        {
            FillDefaultColumns();
            NotifyChangedColumns();
        }


        /// <summary>
        /// Both Recreate methods replace the object from the step's current tablespace model but
        /// leave Columns untouched, so existing entries can name columns the new object does not
        /// have.
        /// </summary>
        public void RecreateSource()
        {
            Source = DataTransfer.Source.CreateSource(this);
            NotifyChanged("Source");
        }

        public void RecreateTarget()
        {
            Target = DataTransfer.Target.CreateTarget(this);
            NotifyChanged("Target");
        }

        /// <summary>
        /// forceCreate is true, so a name with no matching source column still gets an entry
        /// through CreateDefaultColumn's fallbacks.
        /// </summary>
        public void AddColumn(string name)
        {
            Columns.Add(CreateDefaultColumn(name, true));
            NotifyChangedColumns();
        }

        private void ShowDetails()
        {
            IsDetail = !IsDetail;
        }

        public string DetailsText
        {
            get
            {
                if (!IsDetail)
                {
                    return "+";
                }
                return "-";
            }
        }

        [XmlCollection(typeof(DataTransferMappingColumn))]
        public List<DataTransferMappingColumn> Columns { get; private set; }

        [XmlSubElem] 
        public DataTransferTarget Target { get; private set; }
        [XmlSubElem]
        public DataTransferSource Source { get; private set; }

        /// <summary>
        /// Returns a copy, so edits to the returned list do not reach Columns; the list is empty
        /// while details are closed.
        /// </summary>
        public List<DataTransferMappingColumn> OutputColumns
        {
            get
            {
                if (!IsDetail)
                {
                    return new List<DataTransferMappingColumn>();
                }
                return new List<DataTransferMappingColumn>(Columns);
            }
        }

        /// <summary>
        /// False until the constructor ends; see SetOutputName.
        /// </summary>
        private bool _loaded = false;

        /// <summary>
        /// Builds one wrapper per target column, in target order. Each wrapper points at the first
        /// Columns entry with that TargetName, or at nothing, which shows as skipped. The index i
        /// is what Skip uses to look back for an earlier mapped column. New wrappers are made on
        /// every read.
        /// </summary>
        public List<DataTransferFixedMappingColumn> FixedColumns
        {
            get
            {
                if (!IsDetail)
                {
                    return new List<DataTransferFixedMappingColumn>();
                }

                List<DataTransferFixedMappingColumn> ret = new List<DataTransferFixedMappingColumn>();
                int i = 0;
                foreach (var column in (Target.TableStructure.Columns))
                {
                    var existing = Columns.FirstOrDefault(x => x.TargetName == column.Name);
                    ret.Add(new DataTransferFixedMappingColumn(existing, this, column.Name, i));
                    i++;
                }
                return ret;
            }
        }

        /// <summary>
        /// A fixed target lists its own columns and any other target lists the source's. Each name
        /// is kept only when the source has a column of that name, ignoring case. For a fixed
        /// target with Id and Total and a source with id and Name, only Id is kept. For other
        /// targets every source column matches itself.
        /// </summary>
        private void FillDefaultColumns()
        {
            Columns.Clear();
            // With no structure to list, Columns stays empty.
            if (Target.IsFixedTarget && Target.TableStructure == null)
            {
                return;
            }
            if (!Target.IsFixedTarget && Source.TableStructure == null)
            {
                return;
            }
            foreach (var column in (Target.IsFixedTarget ? Target.TableStructure.Columns : Source.TableStructure.Columns))
            {
                var col = CreateDefaultColumn(column.Name, false);
                if (col != null)
                {
                    Columns.Add(col);
                }
            }
        }

        /// <summary>
        /// Picks the source column for targetName in this order: the same name ignoring case, then
        /// the source column right after previousMapping's, then the first source column no entry
        /// uses yet, then a Null output. Take source Id, Name, Price with Id already used. Target
        /// 'name' gives 'name'. Target 'Total' after a previous mapping on Id gives 'Name'. After
        /// one on Price, the last column, it falls through to the first unused column, 'Name'. With
        /// all three used it gives Null. Without forceCreate, only the first check runs and null is
        /// returned otherwise.
        /// </summary>
        public DataTransferMappingColumn CreateDefaultColumn(string targetName, bool forceCreate, DataTransferMappingColumn previousMapping = null)
        {
            if (Source.Columns.FirstOrDefault(x => String.Compare(x, targetName, StringComparison.OrdinalIgnoreCase) == 0) != null)
            {
                // ColumnName takes targetName's spelling, not the source column's.
                return new DataTransferMappingColumn { ColumnName = targetName, TargetName = targetName, OutputType = DataTransferOutputType.ColumnValue, Mapping = this };                
            }

            if (!forceCreate)
            {
                return null;
            }

            if (previousMapping != null)
            {
                // IndexOf compares exactly, unlike the case-ignoring test above; a previous column
                // that is last or not found skips this step.
                var index = Source.Columns.IndexOf(previousMapping.ColumnName);
                if (index>=0 && index < Source.Columns.Count-1)
                {
                    return new DataTransferMappingColumn { ColumnName = Source.Columns[index+1], TargetName = targetName, OutputType = DataTransferOutputType.ColumnValue, Mapping = this };
                }
            }

            foreach (var colname in Source.Columns)
            {
                // An entry counts as using a column only on an exact ColumnName match.
                if (!Columns.Any(x => x.ColumnName == colname))
                {
                    return new DataTransferMappingColumn { ColumnName = colname, TargetName = targetName, OutputType = DataTransferOutputType.ColumnValue, Mapping = this };
                }                
            }

            return new DataTransferMappingColumn { TargetName = targetName, OutputType = DataTransferOutputType.Null, Mapping =   this };
        }

        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SavePropertiesCore(this, xml);
        }

        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadPropertiesCore(this, xml);
        }

        /// <summary>
        /// Builds the runtime column map. For fixed targets, skipped columns are left out, and the
        /// order follows the target structure, not Columns. This works whether or not the details
        /// are open.
        /// </summary>
        public List<IColumnMapping> CreateColummnMap()
        {
            List<IColumnMapping> ret = new List<IColumnMapping>();
            if (Target.IsFixedTarget)
            {
                foreach (var column in Target.TableStructure.Columns)
                {
                    var existing = Columns.FirstOrDefault(x => x.TargetName == column.Name);
                    if (existing != null)
                    {
                        ret.Add(existing.CreateMap());
                    }
                }
            }
            else
            {
                foreach (var col in Columns)
                {
                    ret.Add(col.CreateMap());
                }
            }
            
            return ret;
        }

        /// <summary>
        /// InsertNull and AddNull add a placeholder named new_column with a Null output at the
        /// start or end; repeated calls give several entries with the same target name.
        /// </summary>
        public void InsertNull()
        {
            Columns.Insert(0, new DataTransferMappingColumn { TargetName = "new_column", OutputType = DataTransferOutputType.Null, Mapping = this  });
            NotifyChangedColumns();
        }

        public void AddNull()
        {
            Columns.Add(new DataTransferMappingColumn { TargetName = "new_column", OutputType = DataTransferOutputType.Null, Mapping = this });
            NotifyChangedColumns();
        }

        public void RemoveAll()
        {
            Columns.Clear();
            NotifyChangedColumns();
        }
    }

    /// <summary>
    /// One output column: its target name, how its value is produced (OutputType) and the setting
    /// for each kind; CreateMap reads only the setting that matches OutputType.
    /// </summary>
    public class DataTransferMappingColumn : ViewModelBase
    {
        public ICommand RemoveCommand { get; private set; }

        public DataTransferMappingColumn()
        {
            RemoveCommand = new RelayCommand(p => Remove());
            // Row numbering starts at 1 unless set otherwise.
            RowNumberStart = 1;
        }

        /// <summary>
        /// Needs Mapping to be set; removal is by reference, so only this entry goes.
        /// </summary>
        private void Remove()
        {
            Mapping.Columns.Remove(this);
            Mapping.NotifyChangedColumns();
        }

        [XmlElem]
        public string TargetName { get; set; }
        private DataTransferOutputType _outputType;

        [XmlElem]
        public DataTransferOutputType OutputType
        {
            get => _outputType;
            set
            {
                _outputType = value;
                NotifyChanged("OutputType");
            }
        }

        [XmlElem]
        public string ColumnName { get; set; }

        [XmlElem]
        public string OutputText { get; set; }

        [XmlElem]
        public string Expression { get; set; }

        [XmlElem]
        public int RowNumberStart { get; set; }

        public DataTransferMapping Mapping { get; set; }

        /// <summary>
        /// For ColumnValue, the source column is Name and the target is OutputName, while every
        /// other kind names the target through Name. An OutputType not listed here gives null.
        /// </summary>
        public IColumnMapping CreateMap()
        {
            switch (OutputType)
            {
                case DataTransferOutputType.ColumnValue:
                    return new MapColumn { OutputName = TargetName, Name = ColumnName };
                case DataTransferOutputType.FixedText:
                    return new MapConstant { Value = OutputText, Name = TargetName };
                case DataTransferOutputType.Null:
                    return new MapNull { Name = TargetName };
                case DataTransferOutputType.RowNumber:
                    return new MapRowNumber { Name = TargetName, StartFrom = RowNumberStart };
                case DataTransferOutputType.PythonExpression:
                    return new MapValue { Expression = Expression, Name = TargetName };
            }
            return null;
        }
    }

    /// <summary>
    /// Grid row for one fixed-target column, proxying an optional DataTransferMappingColumn.
    /// Without one, the row is skipped: reads return Null, null or 0 and writes are ignored, so the
    /// values become editable only after Skip is cleared.
    /// </summary>
    public class DataTransferFixedMappingColumn : ViewModelBase
    {
        private DataTransferMappingColumn _column;
        private DataTransferMapping _mapping;
        private string _targetName;
        private int _fixedIndex;

        public DataTransferFixedMappingColumn(DataTransferMappingColumn column, DataTransferMapping mapping, string targetName, int fixedIndex)
        {
            _column = column;
            _mapping = mapping;
            _targetName = targetName;
            _fixedIndex = fixedIndex;
        }

        /// <summary>
        /// Target columns come from the target structure, so assignments are ignored.
        /// </summary>
        public string TargetName { get => _targetName; set { } }

        public DataTransferOutputType OutputType
        {
            get
            {
                if (_column == null)
                {
                    return DataTransferOutputType.Null;
                }
                return _column.OutputType;
            }
            set
            {
                if (_column == null)
                {
                    return;
                }
                _column.OutputType = value;
                NotifyChanged("OutputType");
            }
        }

        public string ColumnName
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }
                return _column.ColumnName;
            }
            set
            {
                if (_column == null)
                {
                    return;
                }
                _column.ColumnName = value;
            }
        }

        public string OutputText
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }
                return _column.OutputText;
            }
            set
            {
                if (_column == null)
                {
                    return;
                }
                _column.OutputText = value;
            }
        }

        public int RowNumberStart
        {
            get
            {
                if (_column == null)
                {
                    return 0;
                }
                return _column.RowNumberStart;
            }
            set
            {
                if (_column == null)
                {
                    return;
                }
                _column.RowNumberStart = value;
            }
        }

        public string Expression
        {
            get
            {
                if (_column == null)
                {
                    return null;
                }
                return _column.Expression;
            }
            set
            {
                if (_column == null)
                {
                    return;
                }
                _column.Expression = value;
            }
        }

        /// <summary>
        /// Skipping removes entries from Columns and unskipping creates a new entry there, so the
        /// runtime map follows the grid.
        /// </summary>
        public bool Skip
        {
            get
            {
                return _column == null;
            }
            set
            {
                if (value == Skip)
                {
                    return;
                }

                if (value)
                {
                    // Every entry with this target name goes, not only the wrapped one.
                    _mapping.Columns.RemoveAll(x => x.TargetName == _targetName);
                    _column = null;
                }
                else
                {
                    // Looks back from the previous target position for the nearest row with a
                    // ColumnName and passes its column as previousMapping. Take targets A, B and
                    // C, with A on source x and B skipped: unskipping B, with no source column
                    // named B, picks the source column after x. Rows with a Null output have no
                    // ColumnName and are passed over. FixedColumns is rebuilt on each access in
                    // this loop.
                    DataTransferMappingColumn defautltMapping = null;
                    for (int i = _fixedIndex - 1; i >= 0 && i < _mapping.FixedColumns.Count; i--)
                    {
                        if (_mapping.FixedColumns[i].ColumnName != null)
                        {
                            defautltMapping = _mapping.FixedColumns[i].Column;
                            break;
                        }   
                    }

                    var col = _mapping.CreateDefaultColumn(_targetName, true, defautltMapping);
                    _mapping.Columns.Add(col);
                    _column = col;
                }

    
                // The other bound values read through _column, so they are signalled together with
                // Skip.
                NotifyChanged("Skip");
                NotifyChanged("Argument");
                NotifyChanged("OutputType");
                NotifyChanged("ColumnName");
            }
        }

        public DataTransferMapping Mapping => _mapping;
        public DataTransferMappingColumn Column => _column;
    }
}
