/*
 * Turns the selection into a hex view. LoadDataCore picks the cell data objects, loads any
 * deferred value, reads it through a CdlValueHolder, and passes the bytes to HexaCellWidgetModel,
 * which formats them once into its document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    /// <summary>
    /// Shows the single selected cell as a hex dump: binary values as they are, other values as
    /// the UTF-8 bytes of their text.
    /// </summary>
    public class HexaWidgetMiner : WidgetMinerBase
    {
        public override string GroupName
        {
            get { return "Cell data"; }
        }

        public override string Image
        {
            get { return "/Images/binarysmall.png"; }
        }

        public override string Title
        {
            get { return "Hexa"; }
        }

        public override async Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            var cellData = appobjs.OfType<CellDataAppObject>().ToList();
            // Returns null rather than a model when there is no cell or when there are several,
            // because a dump shows one value only.
            if (cellData.Count != 1)
            {
                return null;
            }

            var data = cellData.Single();
            // The value may not have been fetched yet, so GetData must wait until loading
            // finishes.
            if (data.HasAsyncData)
            {
                await data.LoadAsyncData();
            }

            var value = new CdlValueHolder();
            data.GetData(value);
            // A null text becomes an empty array, which gives an empty dump.
            byte[] bytes = value.GetFieldType() == TypeStorage.ByteArray
                ? value.GetByteArray()
                : Encoding.UTF8.GetBytes(data.GetTextData() ?? "");
            return new HexaCellWidgetModel(bytes, this, data, appobjs);
        }
    }
}
