using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace GeoImageLib
{
  /// <summary>
  /// Represents a world file for a given image
  /// </summary>
  public class WorldFile
  {
    /// <summary>
    /// Loads the WorldFile from the specified file.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static WorldFile Load(string filename)
    {
      // Reads the whole file, but only the first six lines are used.
      return ParseWorldFile(File.ReadAllLines(filename));
    }

    /// <summary>
    /// Loads the WorldFile from the collectionof lines.
    /// </summary>
    /// <param name="worldFileLines"></param>
    /// <returns></returns>
    public static WorldFile ParseWorldFile(string[] worldFileLines)
    {
      // Needs at least six lines or throws IndexOutOfRangeException; extra lines are ignored.
      // Values parse with the invariant culture's number format, so the decimal separator
      // is a period regardless of the machine's culture.
      var worldFile = new WorldFile();
      worldFile.XScale = Convert.ToDouble(worldFileLines[0], CultureInfo.InvariantCulture);
      // Line 2 is Rotation about the X axis
      worldFile.YRotation = Convert.ToDouble(worldFileLines[1], CultureInfo.InvariantCulture);
      // Line 3 is Rotation about the Y axis
      worldFile.XRotation = Convert.ToDouble(worldFileLines[2], CultureInfo.InvariantCulture);
      // Line 4 is Scale factor in the Y axis, typically negative
      worldFile.YScale = Convert.ToDouble(worldFileLines[3], CultureInfo.InvariantCulture);
      // Line 5 is X coordinate of the upper left corner
      worldFile.XOrigin = Convert.ToDouble(worldFileLines[4], CultureInfo.InvariantCulture);
      // Line 6 is the Y coordinate of the upper left corner
      worldFile.YOrigin = Convert.ToDouble(worldFileLines[5], CultureInfo.InvariantCulture);

      return worldFile;
    }

    /// <summary>
    /// Scale factor in the X axis, in ground units per pixel
    /// </summary>
    public double XScale { get; private set; }

    /// <summary>
    /// Rotation about the X axis
    /// </summary>
    public double YRotation { get; private set; }

    /// <summary>
    /// Rotation about the Y axis
    /// </summary>
    public double XRotation { get; private set; }

    /// <summary>
    /// Scale factor in the Y axis, in ground units per pixel
    /// </summary>
    public double YScale { get; private set; }

    /// <summary>
    /// X coordinate of the upper left corner
    /// </summary>
    public double XOrigin { get; private set; }

    /// <summary>
    /// Y coordinate of the upper-left corner
    /// </summary>
    public double YOrigin { get; private set; }

    /// <summary>
    /// Provides known extensions to image types and their associated world files
    /// e.g., .tiff, .tif world files are .tfw
    /// </summary>
    static readonly Dictionary<string, string[]> KNOWNIMAGEEXTENSIONS = new Dictionary<string, string[]> { { ".tiff", new string[] { ".tfw" } }, { ".tif", new string[] { ".tfw" } }, { ".jpg", new string[] { ".jgw", ".jpw" } }, { ".jpeg", new string[] { ".jgw", ".jpw" } }, { ".png", new string[] { ".pnw", ".pgw" } }, { ".gif", new string[] { ".gfw" } }, { ".bmp", new string[] { ".bpw" } } };

    /// <summary>
    /// Returns null, not an empty sequence, for an unknown extension. Candidates are built lazily
    /// and not checked on disk, with the specific extensions first and then .wld and .world. For
    /// example, map.jpg gives map.jgw, map.jpw, map.wld, map.world.
    /// </summary>
    public static IEnumerable<string> GetWorldFilePathFromImagePath(string filename)
    {
      // Lowercased because the table keys are lowercase with a leading dot. A name with no
      // extension is not found.
      var extension = Path.GetExtension(filename).ToLowerInvariant();
      if (!KNOWNIMAGEEXTENSIONS.ContainsKey(extension))
      {
        return null;
      }

      var result = KNOWNIMAGEEXTENSIONS[extension]
        .Concat(new[] {  ".wld", ".world" })
        .Select(extensionForWorldFile => Path.ChangeExtension(filename, extensionForWorldFile));

      return result;

    }

    /// <summary>
    /// Determines if this file(path only) is something this class can handle.
    /// </summary>
    /// <param name="filename">Complete file path</param>
    /// <returns></returns>
    public static bool CanProcess(string filename)
    {
      // Decided by extension alone; the file is not opened.
      var extension = Path.GetExtension(filename).ToLowerInvariant();
      return KNOWNIMAGEEXTENSIONS.ContainsKey(extension);
    }
  }
}
