/*
 * Maps a widget model to the control type that displays it. Model types are checked in a fixed
 * order, and null is returned for any model that is not listed.
 */
using System;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Widgets
{
    public class WidgetTemplateSelector : DataTemplateSelectorBase
    {
        /// <summary>
        /// The first matching check wins, so a model type that derives from another listed type
        /// must be checked before its base.
        /// </summary>
        protected override Type GetControlType(object item)
        {
            if (item is SqlWidgetModel)
                return typeof(SqlWidgetControl);
            if (item is ColumnsLikeGridWidgetModel)
                return typeof(ColumnsLikeGridWidgetControl);
            if (item is TextCellWidgetModel)
                return typeof(TextWidgetControl);
            if (item is XmlCellWidgetModel)
                return typeof(XmlWidgetControl);
            if (item is ImageCellWidgetModel)
                return typeof(ImageWidgetControl);
            if (item is ErrorWidgetModel)
                return typeof(ErrorWidgetControl);
            if (item is HexaCellWidgetModel)
                return typeof(HexaWidgetControl);
            if ((item is MapWidgetModel))
                return typeof(MapWidgetControl);
            if (item is GridWidgetModel)
                return typeof(GridWidgetControl);
            if (item is PropertiesWidgetModel)
                return typeof(PropertiesWidgetControl);
            if (item is NoDataWidgetModel)
                return typeof(NoDataWidgetControl);
            // Unrecognized models, including null, get no control type.
            return null;
        }
    }
}
