using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using DbShell.RelatedDataSync;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// A source table of a data synchronization, with its columns; the checked and materialized
    /// settings are kept in the step.
    /// </summary>
    public class RdsSourceTableModel : ViewModelBase
    {
        Func<ITabularDataSource> _createSource;

        public RelatedDataSyncStep Step { get; private set; }
        public string Name { get; private set; }
        public TableInfo Structure { get; private set; }
        public List<RdsSourceColumnModel> Columns { get; private set; } = new List<RdsSourceColumnModel>();

        /// <summary>
        /// A database table is named in the quoted form the flat tables and the wizard give as
        /// source names, e.g. dbo.Orders becomes [dbo].[Orders].
        /// </summary>
        public RdsSourceTableModel(string name, RelatedDataSyncStep step, Func<ITabularDataSource> createSource, TableInfo structure)
        {
            Name = step.Source is Jobs.DatabaseDataTransferTablespace ? NameWithSchema.Parse(name)?.ToStructuredString() ?? name : name;
            Step = step;
            _createSource = createSource;
            Structure = structure;
        }

        public bool IsChecked
        {
            get { return Step.IsTableChecked(this); }
            set
            {
                Step.SetTableChecked(this, value);
                NotifyChanged("IsChecked");
            }
        }

        public bool Materialize
        {
            get { return Step.IsTableMaterialized(this); }
            set
            {
                Step.SetTableMaterialized(this, value);
                NotifyChanged("Materialize");
            }
        }

        /// <summary>
        /// The DbShell source under this table's name (the name targets give as PrimarySource),
        /// offering its checked columns under their aliases with their filters. Null when no data
        /// source can be made.
        /// </summary>
        public Source GetRdsSource()
        {
            var data = _createSource();
            if (data == null)
                return null;
            var res = new Source
            {
                Alias = Name,
                DataSource = data,
                Materialize = Materialize,
            };
            foreach (var col in Columns.Where(x => x.IsChecked))
            {
                res.Columns.Add(new SourceColumn
                {
                    Name = col.Name,
                    Alias = col.Alias,
                    Filter = String.IsNullOrEmpty(col.Filter) ? null : col.Filter,
                    FilterType = col.FilterExpressionType,
                });
            }
            return res;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
