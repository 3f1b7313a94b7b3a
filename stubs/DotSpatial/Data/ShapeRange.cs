// Stand-in for DotSpatial.Data's ShapeRange, PartRange and ShapefileHeader: where each shape and part lies in the vertex array.
using System.Collections.Generic;

namespace DotSpatial.Data
{
	public class ShapefileHeader
	{
		public ShapeType ShapeType { get; set; }
	}

	public class ShapeRange
	{
		public ShapeRange()
		{
			Parts = new List<PartRange>();
		}

		public List<PartRange> Parts { get; private set; }
	}

	public class PartRange
	{
		/// <summary>
		/// Index of the part's first vertex in the shapefile's vertex array (vertex k sits at 2k, 2k+1).
		/// </summary>
		public int StartIndex { get; set; }

		public int NumVertices { get; set; }
	}
}
