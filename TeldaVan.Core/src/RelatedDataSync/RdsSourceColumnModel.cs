using System.Linq;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Filtering;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// A column of a source table: checked by default, offered under an alias (the column name
    /// unless set), with an optional filter on the source rows.
    /// </summary>
    public class RdsSourceColumnModel : ColumnFilterModel
    {
        RdsSourceTableModel _table;

        public ColumnInfo Column { get; private set; }
        public string Name { get; private set; }

        public RdsSourceColumnModel(RdsSourceTableModel table, string name, ColumnInfo column)
        {
            _table = table;
            Name = name;
            Column = column;
        }

        public string TableName
        {
            get { return _table.Name; }
        }

        public bool IsChecked
        {
            get { return _table.Step.IsColumnChecked(this); }
            set
            {
                _table.Step.SetColumnChecked(this, value);
                NotifyChanged("IsChecked");
            }
        }

        public string Alias
        {
            get { return _table.Step.GetColumnAlias(this); }
            set
            {
                _table.Step.SetColumnAlias(this, value);
                NotifyChanged("Alias");
            }
        }

        /// <summary>
        /// Gives the column an alias no other source column has, from the table name, e.g. Id of
        /// dbo.Orders becomes Orders_Id (Orders_Id2 when that is taken).
        /// </summary>
        public void CreateUniqueAlias()
        {
            var used = _table.Step.SourceTables.SelectMany(t => t.Columns).Where(c => c != this).Select(c => c.Alias.ToLowerInvariant()).ToList();
            var basename = (StructuredIdentifier.Parse(TableName)?.Last ?? TableName) + "_" + Name;
            var alias = basename;
            for (int i = 2; used.Contains(alias.ToLowerInvariant()); i++)
                alias = basename + i;
            Alias = alias;
        }

        public override DbTypeBase CommonType
        {
            get { return Column?.CommonType ?? base.CommonType; }
        }

        public override void OnFilterUserChanged()
        {
            base.OnFilterUserChanged();
            _table.Step.SetColumnFilter(this, Filter);
        }
    }
}
