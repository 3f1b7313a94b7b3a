/*
 * Shows the column values of a target table for a single selected object. It runs generated SQL on
 * a background thread, converts the reader into property rows grouped under the table name, and
 * disposes the connection, command and readers once the properties are loaded.
 */
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.Project;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using TeldaVan.Core.AppObjects;
using System.Threading.Tasks;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class RowValuesWidgetMiner : WidgetMinerBase
    {
        NameWithSchema _targetTable;

        public RowValuesWidgetMiner(NameWithSchema targetTable)
        {
            _targetTable = targetTable;
        }

        public override string Title => $"{_targetTable} columns";
        public override string GroupName => "Cell data";
        public override string Image => "/Images/infosmall.png";

        public override async Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            // Any selection other than exactly one object yields a no-data model.
            if (appobjs.Count != 1)
                return new NoDataWidgetModel(this, appobjs);

   
            // The query runs on a thread-pool thread, and a null result falls back to a no-data
            // model.
            return await Task.Run(() => LoadDataCore(appobjs[0], appobjs)) ?? new NoDataWidgetModel(this, appobjs);

        }


        protected WidgetModel LoadDataCore(AppObject item, List<AppObject> appobjs)
        {
            // The script is the object's widget initialisation SQL, then a newline, then the
            // column-values query for the target table in the connection's dialect.
            string sql = appobjs[0].GetUserWidgetSqlInitialization() + "\n" + UserWidgetDefinition.CreateGetColumnValuesQuery(_targetTable, appobjs[0].Connection.DbConn);

            // The adapter wraps the raw reader as a common-data-layer reader for the properties
            // loader.
            IDialectDataAdapter adapter = DatabaseConnection.CurrentFactory.CreateDataAdapter();
            using (var conn = appobjs[0].Connection.DbConn.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                using (var cdlReader = adapter.AdaptReader(reader, false))
                {
                    var props = UserWidgetMiner.LoadPropertiesModel(item, cdlReader);
                    // Every property is grouped under the table name, e.g. "dbo.Orders".
                    props.ForEach(x => x.Group = _targetTable.ToString());
                    return new PropertiesWidgetModel(this, props, appobjs);
                }
            }
        }
    }
}
