namespace TeldaVan.DesignerTools
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Turns a reference's routed points (DesignerReferenceBase.ConnectionPoints) into the point
    /// collection of the line that draws it.
    /// </summary>
    public class ConnectionPointsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var points = value as IEnumerable<Point>;
            return points == null ? new PointCollection() : new PointCollection(points);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
