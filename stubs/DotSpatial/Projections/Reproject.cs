// Stand-in for DotSpatial.Projections' Reproject: converts interleaved x/y points in place between coordinate systems through ProjNET.
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
	public static class Reproject
	{
		public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
		{
			var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(Prepare(source.System), Prepare(dest.System)).MathTransform;
			for (int i = startIndex; i < startIndex + numPoints; i++)
			{
				double x = xy[i * 2], y = xy[i * 2 + 1];
				if (z != null)
				{
					double zz = z[i];
					transform.Transform(ref x, ref y, ref zz);
					z[i] = zz;
				}
				else
				{
					transform.Transform(ref x, ref y);
				}
				xy[i * 2] = x;
				xy[i * 2 + 1] = y;
			}
		}

		/// <summary>
		/// A datum that names no shift to WGS 84 (as .prj files usually don't) is taken as having none,
		/// so systems on different datums can still be converted.
		/// </summary>
		static CoordinateSystem Prepare(CoordinateSystem cs)
		{
			HorizontalDatum datum = null;
			if (cs is GeographicCoordinateSystem geog)
				datum = geog.HorizontalDatum;
			if (cs is ProjectedCoordinateSystem proj)
				datum = proj.HorizontalDatum;
			if (datum != null && datum.Wgs84Parameters == null)
				datum.Wgs84Parameters = new Wgs84ConversionInfo();
			return cs;
		}
	}
}
