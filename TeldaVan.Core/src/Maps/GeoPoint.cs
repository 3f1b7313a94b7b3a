/*
 * Stores a map coordinate in degrees with an optional label, order and a list of named attribute
 * values. It measures great-circle distance between points, formats one attribute as label text
 * for CollectTexts, and makes styling copies that share the attribute objects.
 */
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    public class GeoPoint : IDmlfNamespace
    {
        [XmlElem]
        public double Latitude { get; set; }

        [XmlElem]
        public double Longitude { get; set; }

        [XmlCollection(typeof(GeoInfoValue))]
        public List<GeoInfoValue> InfoData { get; set; }

        [XmlElem]
        public string Label { get; set; }

        [XmlElem]
        public int? Order { get; set; }
        public GeoPoint()
        {
            InfoData = new List<GeoInfoValue>();
        }
        public GeoPoint(double lat, double lon)
        {
            InfoData = new List<GeoInfoValue>();
            Latitude = lat;
            Longitude = lon;
        }

        /// <summary>
        /// Only the coordinates move; label, order and InfoData are not carried over.
        /// </summary>
        public GeoPoint GetTranslate(double dlat, double dlon)
        {
            return new GeoPoint(Latitude+dlat, Longitude+dlon);
        }

        public double GetDistance(GeoPoint other)
        {
            return GetDistance(Latitude, Longitude, other.Latitude, other.Longitude);
        }

        /// <summary>
        /// Spherical law of cosines: the central angle in degrees is multiplied by 60 * 1.1515 *
        /// 1609.344, about 111190 per degree, so two points one degree of latitude apart give about
        /// 111190.
        /// </summary>
        public static double GetDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double theta = lon1 - lon2;
            double cosDist = Math.Sin(deg2rad(lat1))
                            * Math.Sin(deg2rad(lat2))
                            + Math.Cos(deg2rad(lat1))
                            * Math.Cos(deg2rad(lat2))
                            * Math.Cos(deg2rad(theta));
            // Rounding can push the cosine slightly outside [-1, 1], where Acos returns NaN;
            // clamping makes identical points give 0.
            double dist = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosDist)));
            return rad2deg(dist) * 60 * 1.1515 * 1609.344;

        }

        static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }

        /// <summary>
        /// The column name "Label" reads the Label property; any other name reads the first
        /// InfoData entry with that name, or gives null when there is none. A value matching the
        /// sortable "s" pattern once spaces become 'T' is reformatted with dateFormat, then a value
        /// that parses as a number, possibly the reformatted date text, is reformatted with
        /// numberFormat; each step runs only when its format is non-null.
        /// </summary>
        public string Text(string labelColumn, string dateFormat, string numberFormat, string textPrefix)
        {
            if (labelColumn == "Label")
                return Label;
            var data = InfoData.FirstOrDefault(x => x.Name == labelColumn);
            if (data != null)
            {
                string textDate = data.Value;
                DateTime tmpDate;
                if (dateFormat != null && textDate != null && DateTime.TryParseExact(textDate.Replace(" ", "T"), "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out tmpDate))
                {
                    textDate = tmpDate.ToString(dateFormat, CultureInfo.InvariantCulture);
                }
                double dNumber;
                if (numberFormat != null && textDate != null && Double.TryParse(textDate, NumberStyles.Number, CultureInfo.InvariantCulture, out dNumber))
                {
                    textDate = dNumber.ToString(numberFormat, CultureInfo.InvariantCulture);
                }
                if (textPrefix != numberFormat)
                {
                    textDate = textPrefix + textDate;
                }
                return textDate;
            }
            return null;
        }

        /// <summary>
        /// Returns the string Value of the first InfoData entry with the given name, or null.
        /// </summary>
        public object GetValue(string variable)
        {
            var data = InfoData.FirstOrDefault(x => x.Name == variable);
            if (data == null)
                return null;
            return data.Value;
        }

        /// <summary>
        /// The new InfoData list holds the same GeoInfoValue instances, so editing one of them
        /// shows in both points.
        /// </summary>
        public GeoPoint CloneForStyling()
        {
            var ret = new GeoPoint { Label = Label, Latitude = Latitude, Longitude = Longitude, Order = Order };
            ret.InfoData.AddRange(InfoData);
            return ret;
        }
    }
}
