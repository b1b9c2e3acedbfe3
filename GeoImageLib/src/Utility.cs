using GeoImageLib.CoordinateTransform;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Newtonsoft.Json;

/// <summary>
/// Helper methods
/// </summary>
namespace GeoImageLib
{
  /// <summary>
  /// Helper methods, extensions, etc
  /// </summary>
  class Utility
  {
    static Utility() {

    }

    /// <summary>
    /// Returns the image codec for the format
    /// </summary>
    /// <param name="format"></param>
    /// <returns></returns>
    public static ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format) {
      // Returns null when no installed codec matches the format's Guid.
      ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
      foreach (ImageCodecInfo codec in codecs) {
        if (codec.FormatID == format.Guid) {
          return codec;
        }
      }
      return null;
    }

    /// <summary>
    /// Translates the lat\lon to the new lat\lon
    /// </summary>
    /// <param name="data">List of lat\lon</param>
    /// <param name="transform">Transform instance</param>
    /// <returns>List of transformed lat\lon</returns>
    public static List<double[]> Transform(List<double[]> data, ICoordinateTransform transform) {
      // Output keeps the input order, and a null entry yields null.
      List<double[]> result = new List<double[]>();

      foreach (double[] p in data) {
        double[] r = Transform(p, transform);
        result.Add(r);
      }

      return result;
    }

    /// <summary>
    /// Translates the lat\lon to the new lat\lon
    /// </summary>
    /// <param name="data">lat\lon</param>
    /// <param name="transform">Transform instance</param>
    /// <returns>transformed lat\lon</returns>
    public static double[] Transform(double[] data, ICoordinateTransform transform) {
      // Input is flat x,y pairs, and each pair goes through transform separately.
      if (data == null)
        return null;

      double[] result = new double[data.Length];
      // The loop stops before an unpaired last value, so an odd length leaves that result slot at
      // 0. For example, length 5 gives two pairs and result[4] = 0.
      for (int i = 0, j = 0; i < data.Length - 1; i += 2, j += 2) {
        double ox = data[i];
        double oy = data[i + 1];
        double tx, ty;
        transform.Transform(ox, oy, out tx, out ty);
        result[j] = tx;
        result[j + 1] = ty;
      }
      return result;
    }
  }
}
