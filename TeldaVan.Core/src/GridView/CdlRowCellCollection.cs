/*
 * Indexes the cells of one row wrapper by grid column, building a new CdlCellWrapper on each read.
 */
using DbShell.Driver.Common.CommonDataLayer;
using System;

namespace TeldaVan.Core.GridView
{
    public class CdlRowCellCollection
    {
        private CdlRowWrapper _wrapper;

        public CdlRowCellCollection(CdlRowWrapper wrapper)
        {
            _wrapper = wrapper;
        }


        public CdlCellWrapper this[int index]
        {
            get
            {
                // With original table columns, the index serves as both field and display
                // position, with no hint, no data-length display and no multi-line text.
                if (_wrapper._originalColumns != null)
                {
                    var tableColumn = _wrapper._originalColumns[index];
                    return new CdlCellWrapper(_wrapper, index, null, index, tableColumn, false, false, _wrapper.Model.DisplayColumns[index]);
                }
                // An index past the display's column count returns null instead of throwing.
                if (index >= _wrapper.Model.Display.Columns.Count)
                {
                    return null;
                }

                TableDataDisplay.Column column = _wrapper.Model.Display.Columns[index];
                return new CdlCellWrapper(_wrapper, column.ResultIndex, column.HintIndex, index, column.TableColumnObject, column.IsDataLength, _wrapper.Model.GetAllowDisplayMoreLines(index), _wrapper.Model.DisplayColumns[index]);
            }
        }

        public CdlRow Row
        {
            get { return _wrapper.Row; }
        }
    }

}
