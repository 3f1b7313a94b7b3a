/*
 * Holds the state of a dialog that picks a set of tables and one target table. Every table name
 * passed in becomes a checkable Item, and all items start checked. OK is enabled only while a
 * non-blank target is set and at least one item is checked. Each Item keeps a back reference to
 * the model, so toggling it raises a change notice for OkEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Project;
using System.Windows;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.DialogModels
{
    public class NaturalJoinDialogModel: ViewModelBase
    {
        public class Item
        {
            NaturalJoinDialogModel _model;
            bool _isChecked = true;

            public bool IsChecked
            {
                get { return _isChecked; }
                set
                {
                    _isChecked = value;
                    _model.NotifyChanged("OkEnabled");
                }
            }
            public string Name { get; set; }

            public Item(NaturalJoinDialogModel model)
            {
                _model = model;
            }
        }
        string _targetTable;

        public List<Item> Tables { get; private set; } = new List<Item>();

        public NaturalJoinDialogModel(IEnumerable<string> tables)
        {
            Tables.AddRange(tables.Select(x => new Item(this) { Name = x }));
        }

        public string TargetTable
        {
            get { return _targetTable; }
            set
            {
                _targetTable = value;
                NotifyChanged("OkEnabled");
            }
        }

        public bool OkEnabled
        {
            get
            {
                // Both parts are recomputed on each read. Example: with target "Orders" and every
                // item unchecked this gives false, and checking any one item makes it true.
                return !String.IsNullOrWhiteSpace(_targetTable) && CheckedTables.Any();
            }
        }

        public List<string> CheckedTables
        { 
            get
            {
                // A new list is built on each read, in the order the names were given to the
                // constructor.
                return Tables.Where(x => x.IsChecked).Select(x => x.Name).ToList();
            }
        }
    }
}
