// Stand-in for DotSpatial.Projections' ProjectionInfo: a coordinate system, held as a ProjNET coordinate system.
using System;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;

namespace DotSpatial.Projections
{
	public class ProjectionInfo
	{
		public ProjectionInfo(string name, CoordinateSystem system)
		{
			Name = name;
			System = system;
		}

		public string Name { get; private set; }

		public CoordinateSystem System { get; private set; }

		/// <summary>
		/// Reads the well-known text of a .prj file; null when it describes nothing ProjNET understands.
		/// </summary>
		public static ProjectionInfo FromEsriString(string esriString)
		{
			try
			{
				var cs = CoordinateSystemWktReader.Parse(esriString) as CoordinateSystem;
				return cs == null ? null : new ProjectionInfo(cs.Name, cs);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
