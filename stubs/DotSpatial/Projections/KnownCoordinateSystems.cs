// Stand-in for DotSpatial.Projections' KnownCoordinateSystems: named world geographic coordinate systems.
using System;
using System.Linq;
using System.Reflection;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;

namespace DotSpatial.Projections
{
	public static class KnownCoordinateSystems
	{
		public static readonly GeographicSystems Geographic = new GeographicSystems();
	}

	public class GeographicSystems
	{
		public readonly World World = new World();
	}

	public class World
	{
		public readonly ProjectionInfo WGS1984 = new ProjectionInfo("WGS1984", GeographicCoordinateSystem.WGS84);
		public readonly ProjectionInfo ETRS1989 = Parse("ETRS1989", "GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");
		public readonly ProjectionInfo NAD1983 = Parse("NAD1983", "GEOGCS[\"NAD83\",DATUM[\"North_American_Datum_1983\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");

		static ProjectionInfo Parse(string name, string wkt)
		{
			return new ProjectionInfo(name, (CoordinateSystem)CoordinateSystemWktReader.Parse(wkt));
		}

		/// <summary>
		/// The names of the systems of this category, as the field names.
		/// </summary>
		public string[] Names
		{
			get { return typeof(World).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(ProjectionInfo)).Select(f => f.Name).ToArray(); }
		}

		/// <summary>
		/// The system of the given name, or null when there is none.
		/// </summary>
		public ProjectionInfo GetProjection(string name)
		{
			var field = typeof(World).GetField(name, BindingFlags.Public | BindingFlags.Instance);
			return field == null ? null : field.GetValue(this) as ProjectionInfo;
		}
	}
}
