/*
 * Loads a georeferenced TIFF and places it on a UTM grid. Create opens the file, decodes the first
 * frame's metadata and passes it, together with a separately loaded image, to the constructor. The
 * constructor first reads the GeoKey directory into private fields, then reads the tie point,
 * pixel scale and size tags to compute Extent. Projected images keep their own zone unless a valid
 * neighbouring zone is requested, in which case the bitmap is reprojected. Geographic images are
 * always converted from latitude/longitude to UTM. Clone copies every stored value without
 * rereading the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;

namespace GeoImageLib
{
	public class GeoTiff : GeoImage
	{

		public int ImagePixelWidth { get; set; } // Number of pixels horizontal (X)
		public int ImagePixelHeight { get; set; } // Number of pixels vertical (Y)

		/// <summary>
		/// Height and Width come from Extent, so they are in extent units, not pixels.
		/// </summary>
		public double Height => Extent.Height;
		public double Width => Extent.Width;

		private string _geoVersion { get; set; } // embedded as ????/????/????
		private ModelTypeCodes _modelTypeCode { get; set; }
		private RasterTypeCodes _rasterTypeCode { get; set; }
		private GeographicCSTypeCodes _geographicCSTypeCode { get; set; }
		private AngularUnitsCodes _angularUnitsCode { get; set; }
		private LinearUnitsCodes _linearUnitsCode { get; set; }

		private LinearUnitsCodes _geogLinearUnitsCode { get; set; }

		private SRIDCode _projectedCSTypeCode { get; set; }

		private string _gTCitationGeoKey { get; set; }

		private string _geogCitationGeoKey { get; set; }

		/// <summary>
		/// Throws ArgumentException for a blank name and GeoImageException when decoding fails; the
		/// returned image's Bitmap is frozen.
		/// </summary>
		public static GeoTiff Create(string filename, int utmZone, string utmNs)
		{
			if (String.IsNullOrWhiteSpace(filename))
			{
				throw new ArgumentException("'filename' cannot be null or whitespace", nameof(filename));
			}

			// Load metadata
			using FileStream fileStream = File.OpenRead(filename);
			// The using declaration keeps the stream open until Create returns, so the constructor
			// below can still read the frame metadata taken from this decoder.
			TiffBitmapDecoder decoder;
			try
			{
				// Decode file and create metadata object
				decoder = new TiffBitmapDecoder(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
			}
			catch (IOException ex)
			{
				Telemetry.TrackException(ex);
				throw new GeoImageException(NGettext.Wpf.Translation._("Unable to access the file.") + "\n" + NGettext.Wpf.Translation._("Details:") + ex.Message, ex);
			}
			catch (Exception ex)
			{
				// Any other decoding failure is reported as an unsupported elevation raster, and
				// the inner exception is not passed on.
				Telemetry.TrackException(ex);
				throw new GeoImageException(NGettext.Wpf.Translation._("Unable to load this geoTiff as it's an elevation raster not an actual image. If you think this image should be supported, please contact our support"));
			}

			// Pixels come from a BitmapImage opened from the full path, independently of the
			// decoder; only metadata is taken from the decoder's first frame.
			var geoTiff = new GeoTiff((decoder.Frames[0].Metadata as BitmapMetadata), utmZone, utmNs, new BitmapImage(new Uri(Path.GetFullPath(filename))))
						  {
							  Name = Path.GetFileNameWithoutExtension(filename)
						  };

			// Freezes whatever bitmap the constructor left, which may be a reprojected image
			// rather than the one loaded here; a frozen bitmap is read-only and usable across
			// threads.
			geoTiff.Bitmap.Freeze();

			return geoTiff;
		}

		/// <summary>
		/// Used by Clone, which assigns every value itself; on its own it leaves Extent and the
		/// GeoKey fields at their defaults.
		/// </summary>
		public GeoTiff()
		{
			;
		}

		/// <summary>
		/// Reads the GeoKey directory first because the switch below depends on the model type it
		/// sets. A requested zone that is not a valid UTM zone means the image's own zone is
		/// adopted; the final zone and hemisphere end up in UtmZone and UtmNS.
		/// </summary>
		public GeoTiff(BitmapMetadata bitmapMetadata, int requestedUtmZone, string requestedUtmNs,
									BitmapSource image = null)
		{
			Bitmap = image;

			readGeoTiffDirectory(bitmapMetadata);

			// Get the model tie points and retieve the geo information - for simplicity, this makes assumptions:
			// 1. That the tie points, contains 1 tiepoint
			// 2. That the tiepoint is at position 0,0 in the top left of the image
			// 3. There's no rotation metadata, (e.g. rotation affects the coordinates of the tiepoint)
			object modelTiePointsObject = bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.ModelTiePointsTag}}}");
			object pixelWidthObject = bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.ImageWidthTag}}}");
			object pixelHeightObject = bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.ImageLengthTag}}}");
			object pixelScaleObject = bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.ModelPixelScaleTag}}}");

			// All four tags must be present with exactly these runtime types; otherwise the
			// failure is logged and loading stops with GeoImageException.
			if (modelTiePointsObject is not double[] modelTiePoints || pixelWidthObject is not ushort pixelWidth ||
				pixelHeightObject is not ushort pixelHeight ||
				pixelScaleObject is not double[] pixelScale)
			{
				Telemetry.Error($"Failed when reading GetGeoTiffModelTiePoints ({modelTiePointsObject}) or pixelWidth  ({pixelWidthObject}) or pixelHeight ({pixelHeightObject})" +
								$" or pixelScale ({pixelScaleObject})");
				throw new GeoImageException("The provided tiff doesn't seem to have the assosiated geo-reference information we need to load it");
			}

			ImagePixelWidth = Convert.ToInt32(pixelWidth);
			ImagePixelHeight = Convert.ToInt32(pixelHeight);

			switch (_modelTypeCode)
			{
				case ModelTypeCodes.Projected:
					var pixelSizeX = pixelScale[0];
					var pixelSizeY = pixelScale[1];
					// Tie point values 3 and 4 are the model X and Y of the tied pixel, taken here
					// as the top-left corner.
					var originX = modelTiePoints[3];

					// The hemisphere is looked up only when the coordinate system code maps to a
					// valid UTM zone; otherwise it stays empty.
					var foundUtmZone = CoordsConvert.GetUtmZoneFromSRID(_projectedCSTypeCode);
					var foundUtmNs = "";
					if (CoordsConvert.IsUtmZone(foundUtmZone))
					{
						foundUtmNs = CoordsConvert.GetUtmNSFromSRID(_projectedCSTypeCode);
					}

					// A negative northing is raised by 10,000,000, so a tie point Y of -2,500
					// becomes 9,997,500.
					var originY = modelTiePoints[4] >= 0
						? modelTiePoints[4]
						: 10_000_000 + modelTiePoints[4];
					// Worked example: an origin of (500000, 6000000) with 1000 x 800 pixels of 0.5
					// units gives spans of 500 and 400. Extent then runs from (500000, 5999600) to
					// (500500, 6000000), with the origin on its top edge.
					var globalScaleY = ImagePixelHeight * pixelSizeY;
					var globalScaleX = ImagePixelWidth * pixelSizeX;

					Extent = new Rect(new Point(originX, originY - globalScaleY),
										new Point(originX + globalScaleX, originY));
					

					// Only a valid requested zone that differs from the file's zone triggers
					// reprojection, and only into an adjacent zone; a gap of two or more throws.
					if (CoordsConvert.IsUtmZone(requestedUtmZone) && requestedUtmZone != foundUtmZone)
					{
						if (Math.Abs(requestedUtmZone - foundUtmZone) > 1)
						{
							throw new GeoImageException(NGettext.Wpf.Translation._("Unable to import images that are too far from the current surface."));
						}

						(BitmapSource transformImage, Rect transformExtent) =
							MapLib.BitmapHelpers.TransformUtmBitmapToDifferentUtm(Bitmap, Extent, foundUtmZone, foundUtmNs, requestedUtmZone, requestedUtmNs);

						Extent = transformExtent;
						Bitmap = transformImage;
					}
					else
					{
						// Otherwise the file's own zone and hemisphere are used, even over a valid
						// requested zone with the same number but a different hemisphere.
						requestedUtmNs = foundUtmNs;
						requestedUtmZone = foundUtmZone;
					}

					break;

				case ModelTypeCodes.Geographic:

					// Pixel scales here are angular; tie point value 4 is the top latitude and
					// value 3 the left longitude.
					var pixelSize = pixelScale[0];
					var pixelSize_y = pixelScale[1];
					var originLat = modelTiePoints[4];
					var originLon = modelTiePoints[3];
					// The zone test uses the latitude one image height below the origin, computed
					// with the X pixel size, at the left longitude.
					var zoneTest = CoordsConvert.GetUtmZone(originLat - pixelSize * ImagePixelHeight, originLon);
					// Without a valid requested zone, the image's own zone and hemisphere are
					// adopted; with one, the image must lie within one zone of it or loading
					// fails.
					if (!CoordsConvert.IsUtmZone(requestedUtmZone))
					{
						requestedUtmZone = zoneTest;
						requestedUtmNs = CoordsConvert.GetUtmNS(originLat - pixelSize * ImagePixelHeight, originLon);
					}
					else if (Math.Abs(requestedUtmZone - zoneTest) > 1)
					{
						throw new GeoImageException(NGettext.Wpf.Translation._("Unable to import images that are too far from the current surface."));
					}


					UtmNS = requestedUtmNs;
					UtmZone = requestedUtmZone;

					var heightLl = pixelSize_y * ImagePixelHeight;

					// Rectangle in longitude/latitude: left edge, bottom latitude, longitude span
					// and latitude span.
					var ll = new Rect(originLon, originLat - heightLl,
										pixelSize * ImagePixelWidth, heightLl);

					// With no bitmap, only the rectangle is converted to UTM; with one, the pixels
					// are warped and the warped image's extent is used.
					if (Bitmap != null)
					{
						var transformed = MapLib.BitmapHelpers.TransformLlBitmapToUtm(Bitmap, ll, requestedUtmZone, requestedUtmNs);
						Extent = transformed.extentUtm;
						Bitmap = transformed.src;
					}
					else
					{
						Extent = ll.ConvertToUtm(requestedUtmZone, requestedUtmNs);
					}
					break;

				// Geocentric falls through, so both it and user-defined models throw; any other
				// model value skips both cases.
				case ModelTypeCodes.Geocentric:

				case ModelTypeCodes.UserDefined:
					throw new Exception("It seems there's an issue in the geo-reference information for this geoTiff. Could you please send it in to the support team for analysis?");
			}


			// Stores the finally chosen zone and hemisphere, repeating the geographic case's
			// assignment for the projected path.
			UtmNS = requestedUtmNs;
			UtmZone = requestedUtmZone;

			// Rejects extents under 0.1 units wide or tall, such as one built from a zero pixel
			// scale in the projected case.
			if (Height < 0.1 || Width < 0.1)
			{
				throw new GeoImageException("Origin of image is borked, please check your Projector is in focus. The data we have from the projection is not useful.");
			}
		}

		/// <summary>
		/// A missing or differently typed directory leaves every GeoKey field at its default.
		/// Otherwise entries are read in blocks of four values: key id, location tag, count, and
		/// value or offset.
		/// </summary>
		private void readGeoTiffDirectory(BitmapMetadata bitmapMetadata)
		{
			object geoTiffDirectoryObject = bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.GeotiffDirectoryInfo}}}");

			if (geoTiffDirectoryObject is not ushort[] geoTiffDirectory)
			{
				return;
			}

			// The first element is the key directory version metadata. It indicates how many elements are in the array
			// We will skip this and instantly go to the actual key-value pairs
			for (int i = 4; i < geoTiffDirectory.Length; i += 4)
			{
				TIFFGeoKey tiffTag = (TIFFGeoKey)geoTiffDirectory[i];
				ushort tiffTagLocation = geoTiffDirectory[i + 1];
				ushort tiffTagCount = geoTiffDirectory[i + 2];
				ushort tiffTagOffset = geoTiffDirectory[i + 3];

				/* SEE: http://geotiff.maptools.org/spec/geotiff6.html#6.3.2 and http://geotiff.maptools.org/spec/geotiff2.4.html */
				/* However, vertical datum are not supported here ?!*/
				switch (tiffTag)
				{
					case TIFFGeoKey.GTMODELTYPEGEOKEY:
						_modelTypeCode = (ModelTypeCodes)tiffTagOffset;
						break;

					case TIFFGeoKey.GTRASTERTYPEGEOKEY:
						_rasterTypeCode = (RasterTypeCodes)tiffTagOffset;
						break;

					case TIFFGeoKey.GEOGRAPHICTYPEGEOKEY:
						_geographicCSTypeCode = (GeographicCSTypeCodes)tiffTagOffset;
						break;

					case TIFFGeoKey.GEOGANGULARUNITSGEOKEY:
						_angularUnitsCode = (AngularUnitsCodes)tiffTagOffset;
						break;

					case TIFFGeoKey.PROJECTEDCSTYPEGEOKEY:
						_projectedCSTypeCode = (SRIDCode)tiffTagOffset;
						break;

					case TIFFGeoKey.PROJLINEARUNITSGEOKEY:
						_linearUnitsCode = (LinearUnitsCodes)tiffTagOffset;
						break;
						
					case TIFFGeoKey.GEOGLINEARUNITSGEOKEY:
						_geogLinearUnitsCode = (LinearUnitsCodes)tiffTagOffset;
						break;

					case TIFFGeoKey.GTCITATIONGEOKEY:
						_gTCitationGeoKey = "";
						// For citation keys the fourth slot is a character offset into the ASCII
						// params tag and count is the length. The text stays empty if that tag is
						// missing or empty, or if the key points elsewhere.
						if (bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.GeotiffAsciiParams}}}") is string geoKeyAscii &&
							geoKeyAscii.Any() &&
							tiffTagLocation == 0x87b1)	//corresponds to TIFFTAG_GEOASCIIPARAMS
						{
							_gTCitationGeoKey = geoKeyAscii.Substring(tiffTagOffset, tiffTagCount);
						}

						break;

					case TIFFGeoKey.GEOGCITATIONGEOKEY:
						_geogCitationGeoKey = "";
						if (bitmapMetadata.GetQuery($"/ifd/{{uint={(int)TIFFTAG.GeotiffAsciiParams}}}") is string geoOgGeoKeyAscii &&
							geoOgGeoKeyAscii.Any() &&
							tiffTagLocation == 0x87b1)	//corresponds to TIFFTAG_GEOASCIIPARAMS
						{
							_geogCitationGeoKey = geoOgGeoKeyAscii.Substring(tiffTagOffset, tiffTagCount);
						}

						break;

					// Ignored. Handled elsewhere
					case TIFFGeoKey.GTRASTERTYPE:
						break;
					// Unhandled keys are only logged, by their hexadecimal id.
					default:
						Telemetry.Info(" VECTOR Data that could be captured:" + $"{(int)tiffTag:X}");
						break;
				}

			}
		}
		/// <summary>
		/// Walks metadata depth-first, yielding each entry's path and value before descending into
		/// any nested metadata block, whose entries get the parent path as a prefix; null input
		/// yields nothing.
		/// </summary>
		private IEnumerable<(string, object)> captureMetadata(BitmapMetadata bitmapMetadata, string query = "")
		{
			if (bitmapMetadata != null)
				foreach (var name in bitmapMetadata)
				{
					string fullQuery = query + name;
					object val = bitmapMetadata.GetQuery(name);
					yield return (fullQuery, val);

					if (val is BitmapMetadata metadataQueryReader)
					{
						foreach ((string, object) entry in captureMetadata(metadataQueryReader, fullQuery))
						{
							yield return entry;
						}
					}

				}
		}

		/// <summary>
		/// Builds the copy through the parameterless constructor, so nothing is reread or
		/// reprojected; all values, including Bitmap, are assigned from this instance.
		/// </summary>
		public override GeoImage Clone()
		{
			return new GeoTiff {
								   Name = Name,
								   UtmNS = UtmNS,
								   UtmZone = UtmZone,

								   // Geotiff properties
								   ImagePixelWidth = ImagePixelWidth,
								   ImagePixelHeight = ImagePixelHeight,
								   
								   Bitmap = Bitmap,
								   Extent = Extent,
								   
								   _geoVersion = _geoVersion, // embedded as ????/????/????
								   _modelTypeCode = _modelTypeCode,
								   _rasterTypeCode = _rasterTypeCode,
								   _geographicCSTypeCode = _geographicCSTypeCode,
								   _angularUnitsCode = _angularUnitsCode,
								   _linearUnitsCode = _linearUnitsCode,
								   _geogLinearUnitsCode = _geogLinearUnitsCode ,
								   _projectedCSTypeCode = _projectedCSTypeCode,
								   _gTCitationGeoKey = _gTCitationGeoKey,
								   _geogCitationGeoKey = _geogCitationGeoKey

							   };
		}
	}
}
