/*
 * Shows the binary value of a single selected cell as a picture. Loading keeps only the cell-data
 * objects from the selection and gives up unless there is exactly one. If that cell's value is
 * deferred, it is loaded first. The value is then read into a holder, and it must be a byte array,
 * which is decoded into an image with System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class ImageDataWidgetMiner : WidgetMinerBase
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
                return "/Images/picturesmall.png";
            }
        }

        public override string Title
        {
            get
            {
                return "Picture";
            }
        }

        public override async Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            var cellData = appobjs.OfType<CellDataAppObject>().ToList();
            // Zero or several cells yield null rather than an error model, so this widget simply
            // offers nothing for such a selection.
            if (cellData.Count != 1)
            {
                return null;
            }

            var data = cellData.Single();
            // Deferred cell content has to be fetched before GetData can return the real bytes.
            if (data.HasAsyncData)
            {
                await data.LoadAsyncData();
            }

            var value = new CdlValueHolder();
            data.GetData(value);

            // A value of any other storage type, such as text or a number, produces an error model
            // instead of an attempt to decode it.
            if (value.GetFieldType() != TypeStorage.ByteArray)
            {
                return new ErrorWidgetModel(this, "Image not loaded", appobjs);
            }

            // Image.FromStream throws when the bytes are not in an image format it recognises.
            return new ImageCellWidgetModel(System.Drawing.Image.FromStream(new MemoryStream(value.GetByteArray())), this, data, appobjs);
        }
    }
}
