using System.Windows.Media.Imaging;

namespace GeoImageLib
{
	/// <summary>
	/// Base for georeferenced images; each loader supplies its bitmap, its UTM extent and its zone.
	/// </summary>
	public abstract class GeoImage
	{
		protected GeoImage() { }

		public string Name { get; set; }

		public BitmapSource Bitmap { get; set; }

		/// <summary>
		/// Bounding box of the image in UTM, in meters.
		/// </summary>
		public virtual System.Windows.Rect Extent { get; set; }

		public string UtmNS { get; set; }

		public int UtmZone { get; set; }

		/// <summary>
		/// Each subclass supplies its own copy, since the base cannot know which derived state to
		/// copy.
		/// </summary>
		public abstract GeoImage Clone();
	}
}
