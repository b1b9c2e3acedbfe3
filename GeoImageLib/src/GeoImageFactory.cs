using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace GeoImageLib
{
	/// <summary>
	/// Chooses a GeoImage loader from the file extension.
	/// </summary>
	public class GeoImageFactory
	{
		/// <summary>
		/// A list of accepted file extensions (case in-sensitive)
		/// </summary>
		public static string[] AcceptedImageExtensions = new string[] { ".tiff", ".tif", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".kml", ".kmz" };

		/// <summary>
		/// Creates one or more GeoImage objects. There may be more than one image inside a KMZ file
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="utmZone"></param>
		/// <param name="utmNs"></param>
		/// <returns></returns>
		public static IEnumerable<GeoImage> Create(string filename, int utmZone, string utmNs)
		{
			if (string.IsNullOrWhiteSpace(filename))
				throw new ArgumentException("Parameter was null or empty", "filename");

			if (!File.Exists(filename))
				throw new FileNotFoundException("File doesn't exist (" + filename + ")");

			string ext = Path.GetExtension(filename).ToLowerInvariant();

			if (!AcceptedImageExtensions.Contains(ext))
				throw new GeoImageException("Unsupported file type (" + ext + "). Perhaps try loading it into Google Earth Pro and exporting the image as a KMZ");

			// KML/KMZ may hold several overlays, so the loader returns all of them.
			if (ext == ".kmz" || ext == ".kml")
				return KMLImage.Create(filename, utmZone, utmNs);

			long size = 0;

			//for tiff images - 
			if (ext == ".tif" || ext == ".tiff")
			{
				//First check for a world file
				var worldFiles = WorldFile.GetWorldFilePathFromImagePath(filename);
				// A world file next to a TIFF takes precedence over embedded GeoTIFF tags; if
				// loading it fails, the GeoTIFF path is tried next.
				if (worldFiles.Any(f => File.Exists(f)))
				{
					try
					{
						return new GeoImageLib.GeoImages.WorldFileBased[] { GeoImageLib.GeoImages.WorldFileBased.Create(filename, utmZone, utmNs) };
					}
					catch
					{
					}
				}

				// attempt GeoTiff, and if any problems just show a simple message
				try
				{
					var fi = new FileInfo(filename);
					size = fi.Length;
					// A null result falls through to the world-file loader below.
					var result = GeoTiff.Create(filename, utmZone, utmNs);
					if(result != null)
					{
						return new GeoTiff[] { result };
					}
				}
				catch (GeoImageException)
				{
					// GeoImageException already carries a user-facing message and is passed on
					// unchanged.
					throw;
				}
				catch (Exception ex)
				{
					string msg = "";
					// Overflow and out-of-memory usually mean the image is too large; every other
					// failure is reported as missing geo-reference data.
					if (ex is OverflowException || ex is OutOfMemoryException)
						msg += NGettext.Wpf.Translation._("Unable to parse the image. It may be too big to import.");
					else
						msg += NGettext.Wpf.Translation._("Unable to parse the image. It may not include geo-reference information.");
					// size stays 0 when reading the file length itself threw.
					msg += Environment.NewLine + NGettext.Wpf.Translation._("File") + String.Format(": {0} ({1} bytes)", filename, size) + Environment.NewLine + NGettext.Wpf.Translation._("Message") + ": " + ex.Message;
					throw new Exception(msg, ex);
				}
			}

			// load just the image and a world file (worldfile should end with .img.??w)
			return new GeoImageLib.GeoImages.WorldFileBased[] { GeoImageLib.GeoImages.WorldFileBased.Create(filename, utmZone, utmNs) };
		}
	}
}
