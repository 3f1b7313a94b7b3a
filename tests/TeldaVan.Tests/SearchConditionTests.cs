using System.IO;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.SqlServer;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.RelatedDataSync;
using Xunit;

namespace TeldaVan.Tests
{
    public class SearchConditionTests
    {
        // J8 filter parser per column type, through the program's ColumnFilterModel (typed by its column, as RDS source
        // columns are) and on a placeholder naming the column, as SearchDataConditionModel.GetCondition builds it;
        // null = the text is refused for that type (IsFilterError)
        [Theory]
        [InlineData("I", "1,2", "([I] = 1 OR [I] = 2)")]
        [InlineData("I", "10-20", "[I] BETWEEN 10 AND 20")]
        [InlineData("I", "abc", null)]
        [InlineData("S", "abc", "[S] LIKE N'%abc%'")]
        [InlineData("S", "NOT NULL", "[S] IS NOT NULL")]
        [InlineData("D", "2020", "([D] >= '2020-01-01T00:00:00.000' AND [D] < '2021-01-01T00:00:00.000')")]
        [InlineData("D", "5", null)]
        [InlineData("B", "true", "[B] = 1")]
        [InlineData("B", "abc", null)]
        public void FilterTextIsParsedByColumnType(string column, string filter, string sql)
        {
            var db = ChangeSetTests.CreateDb("CREATE TABLE T (I INT, S VARCHAR(20), D DATETIME, B BIT);");
            var col = db.Structure.FindTableLike(null, "T").FindColumn(column);
            var model = new RdsSourceColumnModel(null, column, col) { Filter = filter };
            Assert.Equal(sql == null, model.IsFilterError);
            var cond = model.ParseFilter(new DmlfPlaceholderExpression { Value = column });
            if (sql == null)
            {
                Assert.Null(cond);
                return;
            }
            var sw = new StringWriter();
            var factory = SqlServerDatabaseFactory.Instance;
            cond.GenSql(factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, new SqlFormatProperties()), new SqlFormatProperties()));
            Assert.Equal(sql, Regex.Replace(sw.ToString(), @"\s+", " ").Trim());
        }

        // J8 quick search of objects: words AND, "|" OR, schema.name, content only when allowed, blank matches all
        [Theory]
        [InlineData("pet", false, true)]
        [InlineData("PET own", false, false)]
        [InlineData("PET own", true, true)]
        [InlineData("zzz|pe", false, true)]
        [InlineData("main.pe", false, true)]
        [InlineData("zzz", false, false)]
        [InlineData("  ", false, true)]
        public void QuickSearchMatchesObjects(string filter, bool allowContent, bool match)
        {
            var obj = new FilterableObjectData { Name = "Pet", Schema = "main", AllowContent = allowContent, ContentText = "Id OwnerId" };
            Assert.Equal(match, AppObject.QuickSearchTest(filter, obj));
        }
    }
}
