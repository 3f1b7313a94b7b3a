/*
 * Adapts one cell of a CdlRow to the FastWpfGrid cell and editing interfaces. A nullable data
 * index picks the row field that is shown and edited. An optional hint index adds gray hint text,
 * and the column object decides whether a link button appears. WantBlocks builds the drawn blocks
 * when first needed and caches them together with the FlexibleRows setting they were built for;
 * BlockCount, RightAlignBlockCount and the tooltip properties build them first, while GetBlock
 * only reads the cache. Edits flow from SetEditText into the Value setter, which hands them to the
 * model's SetCellValue rather than writing the row itself.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using DbShell.DataSet.DataSetModels;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using FastWpfGrid;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace TeldaVan.Core.GridView
{
    public class CdlCellWrapper: IFastGridCell, IFastGridEditableCell
    {
        /// <summary>
        /// Field index within the row. Null means the cell has no data field, so value reads return
        /// null or false and writes are ignored.
        /// </summary>
        int? _dataIndex;
        /// <summary>
        /// Field index of the hint text, or null when the cell has no hint.
        /// </summary>
        int? _hintIndex;
        /// <summary>
        /// Grid column position; BackgroundColor checks it against the model's highlighted columns.
        /// </summary>
        int _displayIndex;
        CdlRowWrapper _wrapper;
        ColumnAppObject _columnObject;
        DisplayColumnModel _displayColumn;
        /// <summary>
        /// Set for columns that show a byte count instead of their data.
        /// </summary>
        bool _columnIsDataLength;
        bool _allowMultiline;

        FastGridBlockImpl _mainBlock;
        FastGridBlockImpl _hintBlock;
        FastGridBlockImpl _linkButtonBlock;
        /// <summary>
        /// Cached blocks in drawing order: main, hint, link. Null until WantBlocks runs.
        /// </summary>
        List<IFastGridCellBlock> _blocks;
        /// <summary>
        /// FlexibleRows value the cache was built with; a different current value forces a rebuild.
        /// </summary>
        bool _blocksFlexibleRows;
        /// <summary>
        /// Set only when a multi-line value is shown as a line-count summary.
        /// </summary>
        bool _showFullTooltip;

        public CdlCellWrapper(CdlRowWrapper wrapper, int? dataIndex, int? hintIndex, int displayIndex,
            ColumnAppObject columnObject, bool columnIsDataLength, bool allowMultiline,
            DisplayColumnModel displayColumn)
        {
            _dataIndex = dataIndex;
            _hintIndex = hintIndex;
            _displayIndex = displayIndex;
            _wrapper = wrapper;
            _columnObject = columnObject;
            _columnIsDataLength = columnIsDataLength;
            _allowMultiline = allowMultiline;
            _displayColumn = displayColumn;
        }

        public ColumnAppObject ColumnObject { get { return _columnObject; } }

        public CdlRow Row
        {
            get { return _wrapper.Row; }
        }

        public int DisplayIndex
        {
            get { return _displayIndex; }
        }

        private object ExtractValue(object value)
        {
            // A boxed DateTimeEx matches this test, because a nullable that holds a value boxes as
            // its underlying type. Invalid values and values whose conversion throws become null,
            // so callers see either a DateTime or null.
            if (value is DateTimeEx?)
            {
                DateTimeEx? x = (DateTimeEx?)value;
                if (!x.Value.IsValidDateTime)
                    return null;
                try
                {
                    return x.Value.AsDateTime;
                }
                catch
                {
                    return null;
                }
            }
            return value;
        }

        public object OriginalValue
        {
            get
            {
                if (!_dataIndex.HasValue)
                    return null;
                if (Row == null)
                    return null;
                // Reads the value as first loaded, through the row's Original, not the edited one.
                object value = Row.Original.GetValue(_dataIndex.Value);
                return ExtractValue(value);
            }
        }


        public object Value
        {
            get
            {
                if (!_dataIndex.HasValue)
                    return null;
                if (Row == null)
                    return null;
                object value = Row[_dataIndex.Value];
                return ExtractValue(value);
            }
            set
            {
                if (!_dataIndex.HasValue)
                    return;
                CdlRow row = Row;
                if (row == null)
                    return;
                // Goes through the model so its edit handling applies to the write.
                _wrapper.Model.SetCellValue(row, _dataIndex.Value, value);
            }
        }

        public string Hint
        {
            get
            {
                if (!_hintIndex.HasValue)
                    return null;
                if (Row == null)
                    return null;
                // Reads the hint field as text, whatever type the field holds.
                return Row[_hintIndex.Value].SafeToString();
            }
        }

        public bool IsHintVisible
        {
            get
            {
                // The hint is hidden for a loading row, for a column without a hint field, and
                // once the cell has been edited.
                return
                    Row != null &&
                    _hintIndex.HasValue &&
                    !IsCellModified;
            }
        }

        public bool IsLinkVisible
        {
            get
            {
                // The link shows only with the licensed feature, a loaded, unedited, non-null cell
                // and a column object with a FactorClass; any missing condition hides it.
                if (!Licensing.HasFeature("related_data_dialog"))
                    return false;
                if (Row == null || IsCellModified)
                    return false;
                if (IsNull)
                    return false;
                if (_columnObject != null && _columnObject.FactorClass != null)
                    return true;
                return false;
            }
        }

        public bool IsCellModified
        {
            get
            {
                return
                    _dataIndex.HasValue &&
                    Row != null &&
                    Row.IsChanged(_dataIndex.Value);
            }
        }

        public bool IsNull
        {
            get
            {
                if (!_dataIndex.HasValue)
                    return false;
                if (Row == null)
                    return false;
                // The DB null test uses the current row value, not the original.
                return Row.IsDBNull(_dataIndex.Value);
            }
        }

        public bool IsDataLength
        {
            get
            {
                // A null cell shows the NULL marker, so the byte-count display applies only to
                // non-null values.
                return !IsNull && _columnIsDataLength;
            }
        }


        public int LineCount
        {
            // Counts newline characters plus one: text with two newlines gives 3, text with none
            // gives 1, and any non-string value gives 0.
            get { string s = Value as string; return s == null ? 0 : s.Count(x => x == '\n') + 1; }
        }

        public int SizeInBytes
        {
            get
            {
                // For a data-length column the field holds the size as an int or a long, and a
                // long is narrowed to int. A byte array gives its length; any other type gives 0.
                if (Value is int) return (int)Value;
                if (Value is long) return (int)(long)Value;
                if (Value is byte[]) return ((byte[])Value).Length;
                return 0;
            }
        }

        /// <summary>
        /// Adds to the data set the rows this cell's value points at, passing the value as a
        /// string. Only FactorClass columns that are the single-column primary key of their table
        /// are used. Nothing is added when there is no FactorClass or the value is null.
        /// </summary>
        public void GetDataSetReferences(DataSetModel dataSet)
        {
            if (_columnObject == null || _columnObject.FactorClass == null)
                return;
            if (Value == null)
                return;
            foreach (var c in _columnObject.FactorClass.Columns)
            {
                if (c.TableColumn.PrimaryKey && c.TableColumn.OwnerTable.PrimaryKey.Columns.Count == 1)
                {
                    dataSet.AddRowsByPk(c.TableFullName, Value.ToString());
                }
            }
        }


        public CdlRowWrapper RowWrapper
        {
            get { return _wrapper; }
        }

        public string ClipboardText
        {
            get
            {
                object value = Value;
                if (value == null)
                    return string.Empty;
                // A DateTime uses the exact formatter. Everything else is formatted with the
                // invariant culture, so 1.5 copies as 1.5 whatever the user's locale.
                if (value is DateTime)
                    return StringTool.DateTimeToStringExact((DateTime)value);
                return String.Format(CultureInfo.InvariantCulture, "{0}", value);
            }
        }

        /// <summary>
        /// Returns null for a cell with no data field; otherwise wraps the row wrapper, the field
        /// index and the grid column position.
        /// </summary>
        public CellDataAppObject GetCellDataAppObject()
        {
            if (!_dataIndex.HasValue)
                return null;
            return new CellDataAppObject(RowWrapper, _dataIndex.Value, DisplayIndex);
        }


        public TypeStorage GetTargetType()
        {
            // Cells without a data field report Unknown; otherwise the row supplies the default
            // storage type for the field.
            if (!_dataIndex.HasValue)
                return TypeStorage.Unknown;
            return this.Row.GetDefaultStorage(_dataIndex.Value);
        }



        #region IFastGridCell Members

        /// <summary>
        /// Builds the cell's blocks once and reuses them until FlexibleRows changes. The main block
        /// is chosen in this order: the NULL marker, then byte-count text for data-length columns,
        /// then a choice by line count. Hint and link blocks follow when their visibility rules
        /// hold.
        /// </summary>
        void WantBlocks()
        {
            bool flexibleRows = _wrapper.Model.LastGridView.FlexibleRows;
            // Switching FlexibleRows discards the cache, so multi-line text can switch between
            // full text and a summary.
            if (_blocks != null && _blocksFlexibleRows != flexibleRows)
                _blocks = null;
            if (_blocks != null)
                return;
            _blocks = new List<IFastGridCellBlock>();
            _blocksFlexibleRows = flexibleRows;
            _showFullTooltip = false;

            if (IsNull)
            {
                _mainBlock = new FastGridBlockImpl()
                {
                    BlockType = FastGridBlockType.Text,
                    TextData = "(NULL)",
                    IsItalic = true,
                    FontColor = Colors.Gray
                };
            }
            else if (IsDataLength)
            {
                _mainBlock = new FastGridBlockImpl()
                {
                    BlockType = FastGridBlockType.Text,
                    TextData = String.Format("({0} bytes)", SizeInBytes),
                    IsItalic = true,
                    FontColor = Colors.Gray
                };
            }
            else
            {
                int lines = LineCount;
                if (lines > 1)
                {
                    // Full multi-line text is shown only when the column allows more lines and the
                    // grid uses flexible rows, and only after the field index is checked against
                    // FieldCount.
                    if (_allowMultiline && flexibleRows)
                    {
                        if (Row != null && _dataIndex != null && _dataIndex.Value >= 0 && _dataIndex.Value < Row.FieldCount)
                            _mainBlock = new FastGridBlockImpl()
                            {
                                BlockType = FastGridBlockType.Text,
                                TextData = Row[_dataIndex.Value].SafeToString(),
                            };
                    }
                    else
                    {
                        // Otherwise a value with 3 lines shows "(3 lines)" in gray italics, and
                        // the full text moves to the tooltip.
                        _mainBlock = new FastGridBlockImpl()
                        {
                            BlockType = FastGridBlockType.Text,
                            TextData = String.Format("({0} lines)", lines),
                            IsItalic = true,
                            FontColor = Colors.Gray
                        };
                        _showFullTooltip = true;
                    }
                }
                else
                {
                    // A single-line value needs a valid field index; without one, no main block is
                    // made.
                    if (Row != null && _dataIndex != null && _dataIndex.Value >= 0 && _dataIndex.Value < Row.FieldCount)
                    {
                        object value = Value;

                        // A DateTime uses the sortable pattern with its T separator replaced by a
                        // space, giving the date, a space, then the time to the second. Other
                        // values use SafeToString.
                        _mainBlock = new FastGridBlockImpl()
                        {
                            BlockType = FastGridBlockType.Text,
                            TextData = value is DateTime ? ((DateTime)value).ToString("s").Replace("T", " ") : value.SafeToString()
                        };
                    }
                }
            }

            if (IsHintVisible)
            {
                _hintBlock = new FastGridBlockImpl()
                {
                    BlockType = FastGridBlockType.Text,
                    TextData = Hint,
                    FontColor = Colors.Gray
                };
            }

            if (IsLinkVisible)
            {
                _linkButtonBlock = new FastGridBlockImpl()
                {
                    BlockType = FastGridBlockType.Image,
                    ImageWidth = 10,
                    ImageHeight = 10,
                    ImageSource = "/Images/extlinktiny.png",
                    MouseHoverBehaviour = MouseHoverBehaviours.HideWhenMouseOut,
                    CommandParameter = TableDataViewModelBase.OpenLinkCommandObject
                };
            }

            // The link block is added last, and RightAlignBlockCount reports one right-aligned
            // block exactly when that block exists.
            if (_mainBlock != null)
                _blocks.Add(_mainBlock);
            if (_hintBlock != null)
                _blocks.Add(_hintBlock);
            if (_linkButtonBlock != null)
                _blocks.Add(_linkButtonBlock);
        }

        public Color? BackgroundColor
        {
            get
            {
                // The first matching rule wins: a highlighted column, then an edited cell, then
                // the modified, deleted, new, checked and highlighted row states. For example, a
                // deleted row in a highlighted column gets the column highlight color, not the
                // deleted color.
                if (_wrapper.Model.HighlightedColumns != null && _wrapper.Model.HighlightedColumns.Contains(_displayIndex))
                    return Color.FromRgb(255, 255, 204);
                if (IsCellModified)
                    return Colors.Bisque;
                if (_wrapper.IsModified)
                    return Color.FromRgb(255, 255, 219);
                if (_wrapper.IsDeleted)
                    return Color.FromRgb(255, 219, 255);
                if (_wrapper.IsNew)
                    return Color.FromRgb(219, 255, 219);
                if (_wrapper.IsChecked)
                    return Color.FromRgb(170, 255, 255);
                if (_wrapper.IsHighlighted)
                    return Color.FromRgb(170, 255, 255);
                return null;
            }
        }


        public int BlockCount
        {
            get
            {
                WantBlocks();
                return _blocks.Count;
            }
        }

        public int RightAlignBlockCount
        {
            get
            {
                WantBlocks();
                if (_linkButtonBlock == null)
                    return 0;
                return 1;
            }
        }

        /// <summary>
        /// Reads only the cache. It returns null when the blocks were never built or the index is
        /// out of range; BlockCount is what builds them.
        /// </summary>
        public IFastGridCellBlock GetBlock(int blockIndex)
        {
            if (_blocks == null)
                return null;
            if (blockIndex < 0 || blockIndex >= _blocks.Count)
                return null;
            return _blocks[blockIndex];
        }

        public CellDecoration Decoration
        {
            get
            {
                // Every cell of a deleted row is struck through.
                if (_wrapper.IsDeleted)
                    return CellDecoration.StrikeOutHorizontal;
                return CellDecoration.None;
            }
        }

        public Color? DecorationColor
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region IFastGridEditableCell Members

        /// <summary>
        /// Returns null instead of text while the row is loading, when the display column is
        /// read-only, or when the model is read-only. A null value edits as an empty string and a
        /// DateTime as its exact text.
        /// </summary>
        public string GetEditText()
        {
            if (RowWrapper.IsLoading) // workaround for async loading problems
                return null;
            if (_displayColumn.Column.IsReadOnly) 
                return null;
            if (_wrapper.Model.IsReadOnly)
                return null;
            object value = Value;
            if (value is DateTime)
                return StringTool.DateTimeToStringExact((DateTime)value);
            return value.SafeToString() ?? "";
        }

        public void SetEditText(string value)
        {
            // The string goes through the Value setter, so the model's SetCellValue receives the
            // raw text. A cell with no data field ignores it.
            this.Value = value;
        }

        #endregion

        #region IFastGridTooltipCell Members

        public string ToolTipText
        {
            get {
                // The blocks are built first because _showFullTooltip is set only there. The full
                // value becomes the tooltip only for the line-count summary.
                WantBlocks();
                if (!_showFullTooltip)
                    return null;
                return Value.SafeToString();
            }
        }

        public TooltipVisibilityMode ToolTipVisibility
        {
            get {
                WantBlocks();
                // Summary cells always show their tooltip; other cells show it only when their
                // text is trimmed.
                if (!_showFullTooltip)
                    return TooltipVisibilityMode.OnlyWhenTrimmed;
                return TooltipVisibilityMode.Always;
            }
        }

        #endregion
    }
}
