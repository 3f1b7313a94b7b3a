/*
 * Holds a System.Drawing image and converts it on demand into a WPF ImageSource, which is built on
 * first read and cached.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Picture stored in the selected binary cell; ImageSource gives it to the WPF image.
    /// </summary>
    public class ImageCellWidgetModel : WidgetModel
    {
        /// <summary>
        /// Stays null until ImageSource is first read.
        /// </summary>
        private ImageSource _imageSource;

        public ImageCellWidgetModel(System.Drawing.Image image, WidgetMinerBase widgetMiner, CellDataAppObject cell, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Image = image;
        }

        public System.Drawing.Image Image { get; private set; }

        public ImageSource ImageSource
        {
            get
            {
                // Conversion runs only once; with no image the property stays null.
                if (_imageSource == null && Image != null)
                {
                    var ms = new MemoryStream();
                    // The image is re-encoded as PNG into memory, and the position is reset so
                    // that BitmapImage reads from the start.
                    Image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap does not need
                    // the stream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be used from threads other
                    // than the one that created it.
                    bmp.Freeze();
                    _imageSource = bmp;
                }
                return _imageSource;
            }
        }

        public override void Dispose()
        {
            // Releases the System.Drawing image, which holds unmanaged resources.
            if (Image != null)
                Image.Dispose();
            base.Dispose();
        }
    }
}
