/*
 * Holds one zone's id, class value, total area and display colour for shapefile attributes.
 */
using System.Windows.Interop;
using System.Windows.Media;

namespace RasterToVector
{
	public class PolygonInfo
	{
		public int Id { get; set; }
		public double Value { get; set; }
		public double Area { get; set; }
		public Color Color { get; set; }
	}
}
