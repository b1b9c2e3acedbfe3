/*
 * Checks whether a TIFF's first image directory holds a tag whose value has the runtime type the
 * GeoTIFF loading expects for it.
 */
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using MapLib;

namespace GeoImageLib
{
	internal static class BitmapMetadataExtensions
	{
		internal static bool ContainsTag(this BitmapMetadata bitmapMetadata, int tag)
		{
			object queryObject = bitmapMetadata.GetQuery($"/ifd/{{uint={tag}}}");

			if (queryObject == null)
				return false;

			// Tags other than the five listed return false, even when present.
			switch (tag)
			{
				case (int)TIFFTAG.ImageWidthTag:
				case (int)TIFFTAG.ImageLengthTag:
				case (int)TIFFTAG.GeotiffDirectoryInfo:
					return (queryObject.GetType() == typeof(ushort));

				case (int)TIFFTAG.ModelTiePointsTag:
				case (int)TIFFTAG.ModelPixelScaleTag:
					return (queryObject.GetType() == typeof(double[]));
			}

			return false;
		}

	}
}
