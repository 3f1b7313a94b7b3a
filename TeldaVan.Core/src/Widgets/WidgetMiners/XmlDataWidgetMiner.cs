/*
 * Shows the value of a single selected cell as XML text. Loading returns null when any selected
 * cell still has deferred content, which is not fetched here, or when there is not exactly one
 * cell. Otherwise the value is written into a formatter owned by the miner, and the formatter's
 * text is passed to the XML model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class XmlDataWidgetMiner : WidgetMinerBase
    {
        public override string GroupName
        {
            get
            {
                return "Cell data";
            }
        }

        public override string Image
        {
            get
            {
                return "/Images/code_small.png";
            }
        }

        public override string Title
        {
            get
            {
                return "XML";
            }
        }

        /// <summary>
        /// One formatter is reused across loads of this miner. GetData must fill it before GetText
        /// reads the result.
        /// </summary>
        private readonly CdlValueFormatter _formatter = new CdlValueFormatter(new DataFormatSettings());

        public override Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            var cellData = appobjs.OfType<CellDataAppObject>().ToList();
            // This check comes before the count check, so a selection holding a deferred cell
            // yields nothing even alongside other cells.
            if (cellData.Any(x => x.HasAsyncData))
            {
                return Task.FromResult<WidgetModel>(null);
            }

            if (cellData.Count != 1)
            {
                return Task.FromResult<WidgetModel>(null);
            }

            var data = cellData.FirstOrDefault();
            data.GetData(_formatter);   

            return Task.FromResult<WidgetModel>(new XmlCellWidgetModel(_formatter.GetText(), this, data, appobjs));
        }
    }
}
