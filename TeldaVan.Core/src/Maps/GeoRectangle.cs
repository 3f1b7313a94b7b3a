/*
 * Describes an axis-aligned latitude/longitude box by its minimum and maximum corners, either
 * given directly or computed as the bounds of all points of a set of map objects, and derives its
 * sizes and centers from those corners.
 */
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.Maps
{
    public class GeoRectangle
    {
        public GeoPoint Minimum { get; set; }

        public GeoPoint Maximum { get; set; }

        public double SizeLongitude
        {
            get
            {
                return Maximum.Longitude - Minimum.Longitude;
            }
        }

        public double CenterLongitude
        {
            get
            {
                return (Minimum.Longitude + Maximum.Longitude) / 2;
            }
        }

        public double SizeLatitude
        {
            get
            {
                return Maximum.Latitude - Minimum.Latitude;
            }
        }

        public double CenterLatitude
        {
            get
            {
                return (Minimum.Latitude + Maximum.Latitude) / 2;
            }
        }

        /// <summary>
        /// A new GeoPoint on every read.
        /// </summary>
        public GeoPoint Center
        {
            get
            {
                return new GeoPoint(CenterLatitude, CenterLongitude);
            }
        }

        /// <summary>
        /// Keeps the given point objects, so later changes to them move the rectangle.
        /// </summary>
        public GeoRectangle(GeoPoint minimum, GeoPoint maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        /// <summary>
        /// Starts from inverted extremes so the first point sets all four bounds. With no points at
        /// all they stay inverted: both sizes become negative infinity, since Double.MinValue minus
        /// Double.MaxValue overflows, and both centers come out as 0.
        /// </summary>
        public GeoRectangle(IEnumerable<GeoObject> objs)
        {
            Minimum = new GeoPoint { Latitude = Double.MaxValue, Longitude = Double.MaxValue };
            Maximum = new GeoPoint { Latitude = Double.MinValue, Longitude = Double.MinValue };
            foreach (var obj in objs)
            {
                foreach (var p in obj.Points)
                {
                    if (p.Latitude < Minimum.Latitude)
                        Minimum.Latitude = p.Latitude;
                    if (p.Latitude > Maximum.Latitude)
                        Maximum.Latitude = p.Latitude;
                    if (p.Longitude < Minimum.Longitude)
                        Minimum.Longitude = p.Longitude;
                    if (p.Longitude > Maximum.Longitude)
                        Maximum.Longitude = p.Longitude;
                }
            }
        }

    }
}
