using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GeoImageLib
{
    /// <summary>
    /// Cache GDI object so we don't accidentally instance tons
    /// A very simple cache for pens and brushes
    /// </summary>
    internal static class GDIObjectCache
    {
      /// <summary>
      /// One limit covers pens and brushes together, since both increment _count.
      /// </summary>
      private const int MAX_GDI_OBJECTS = 8000;
      private static readonly Dictionary<Int64, Pen> PENS = new Dictionary<Int64, Pen>();
      private static readonly Dictionary<Int64, Brush> BRUSHES = new Dictionary<Int64, Brush>();

      /// <summary>
      /// Returns a pen
      /// </summary>
      /// <param name="argb">32-bit ARGB color</param>
      /// <param name="width">Pen width</param>
      /// <returns>A pen</returns>
      public static Pen GetPen(int argb, int width) {
        // Width goes in the high 32 bits and the colour in the low 32. The UInt32 cast stops a
        // negative argb from sign-extending over the width: width 2 with argb 0xFF000000 gives
        // 0x00000002FF000000.
        Int64 key = ((Int64)width << 32) | (UInt32)argb;
        Pen pen;

        if (PENS.TryGetValue(key, out pen) == false) {
          pen = new Pen(Color.FromArgb(argb), width);

          // The limit applied here is MAX_GDI_OBJECTS; MaxObjects is not consulted.
          if (_count < MAX_GDI_OBJECTS || PENS.Count == 0) {
            PENS.Add(key, pen);
            _count++;
          }
          else {
            // Evicts and disposes whichever entry the Dictionary enumerates first, so a caller
            // must not keep a returned pen beyond its current use.
            PENS.First().Value.Dispose();//Get rid of the one we're squeezing out to make room
            PENS.Remove(PENS.First().Key);
            PENS.Add(key, pen);
          }

        }
        return pen;
      }

      /// <summary>
      /// Returns a brush
      /// </summary>
      /// <param name="argb">32-bit ARGB color</param>
      /// <returns>A brush</returns>
      public static Brush GetBrush(int argb) {
        // Brushes are keyed by colour only. Their separate dictionary keeps these keys apart from
        // pen keys.
        Int64 key = argb;
        Brush brush;

        if (BRUSHES.TryGetValue(key, out brush) == false) {
          brush = new SolidBrush(Color.FromArgb(argb));

          if (_count < MAX_GDI_OBJECTS || BRUSHES.Count == 0) {
            BRUSHES.Add(key, brush);
            _count++;
          }
          else {
            BRUSHES.First().Value.Dispose();//Get rid of the one we're squeezing out to make room
            BRUSHES.Remove(BRUSHES.First().Key);
            BRUSHES.Add(key, brush);
          }

        }
        return brush;
      }

      /// <summary>
      /// The maximum number of objects allowed in the cache.  Default is MAX_GDI_OBJECTS  
      /// </summary>
      public static int MaxObjects {
        get { return _maxObjects; }
        set {
          // Values below 0 or above MAX_GDI_OBJECTS fall back to MAX_GDI_OBJECTS.
          if (value < 0 || value > MAX_GDI_OBJECTS)
            _maxObjects = MAX_GDI_OBJECTS;
          else
            _maxObjects = value;
        }
      }
      private static int _count = 0;
      private static int _maxObjects = MAX_GDI_OBJECTS;

      /// <summary>
      /// Dispose unmanged objects
      /// </summary>
      public static void Dispose() {

        // Every cached pen and brush is disposed, including any still held by callers.
        foreach (var p in PENS.Values) {
          p.Dispose();
        }
        PENS.Clear();

        foreach (var b in BRUSHES.Values) {
          b.Dispose();
        }
        BRUSHES.Clear();
      }
    }
}
