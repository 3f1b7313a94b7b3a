/*
 * Tests UserWidgetMiner.LoadPropertiesModel, which turns a widget query's result sets into group,
 * name and value items for an app object. The Read and Table helpers build in-memory readers
 * holding several result sets with untyped columns.
 */
using System;
using System.Data;
using System.Linq;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using Xunit;

namespace TeldaVan.Tests
{
    public class WidgetTests
    {
        static ICdlReader Read(params DataTable[] tables)
        {
            var ds = new DataSet();
            foreach (var t in tables)
                ds.Tables.Add(t);
            return new DataReaderAdapter(ds.CreateDataReader(), false);
        }

        static DataTable Table(string[] columns, params object[][] rows)
        {
            var t = new DataTable();
            foreach (var c in columns)
                t.Columns.Add(c, typeof(object));
            foreach (var r in rows)
                t.Rows.Add(r);
            return t;
        }

        [Fact]
        public void PropertiesWidgetReadsGroupsNameValuesAndCells()
        {
            // J29: a user widget of properties type, filled from its query's result sets
            var item = new TableAppObject(new TableInfo(null) { Name = "orders" });
            // The SetGroup set makes "Order" the default group. Name/Value/Group rows become
            // items, and a null Group takes the default. In the third set each column becomes an
            // item. The DateTime is shown as "2020-01-02 03:04:05" and the null as "(NULL)".
            var reader = Read(
                Table(new[] { "SetGroup" }, new object[] { "Order" }),
                Table(new[] { "Name", "Value", "Group" }, new object[] { "id", 5, null }, new object[] { "state", "new", "Flags" }),
                Table(new[] { "created", "note" }, new object[] { new DateTime(2020, 1, 2, 3, 4, 5), null }));

            var items = UserWidgetMiner.LoadPropertiesModel(item, reader);

            Assert.Equal(new[] { "Order:id=5", "Flags:state=new", "Order:created=2020-01-02 03:04:05", "Order:note=(NULL)" },
                items.Select(x => x.Group + ":" + x.Name + "=" + x.Value));
        }

        [Fact]
        public void PropertiesWidgetRefusesTooManyValues()
        {
            // 1001 single-value rows are expected to exceed the allowed number of values, so the
            // call throws "Too large properties grid" instead of returning items.
            var rows = Enumerable.Range(0, 1001).Select(i => new object[] { i }).ToArray();
            var item = new TableAppObject(new TableInfo(null) { Name = "orders" });
            var ex = Assert.Throws<Exception>(() => UserWidgetMiner.LoadPropertiesModel(item, Read(Table(new[] { "x" }, rows))));
            Assert.Equal("Too large properties grid", ex.Message);
        }
    }
}
