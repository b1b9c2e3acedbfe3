using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using g3;
using MapLib;
using Point = System.Windows.Point;

namespace ControlGradeDesign.HelperCode
{
    /// <summary>
    /// Writes an Ezigrade file in the layout EzigradeReader reads: header lines, a #Points section
    /// (index, code, X, Y, original height, design height), a #Surface section of triangles by point
    /// index, one #Feature section per linework path (X, Y) and a #Code section of markers
    /// (index, code, X, Y, height, code, label). The two meshes share vertices and triangles and
    /// differ only in height; a height that is NaN is written as null.
    /// </summary>
    public static class EzigradeWriter
    {
        public static void Write(TextWriter writer, string filename, DMesh3 originalMesh, DMesh3 designMesh, Point meshOffset,
            IEnumerable<IExportAsMarkers> markers, IEnumerable<IExportAsLinework> lineworkLayers)
        {
            var now = DateTime.Now;
            writer.WriteLine("#Version 5");
            writer.WriteLine("#File " + Path.GetFileName(filename));
            writer.WriteLine("#Date " + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteLine("#Time " + now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

            var mesh = designMesh ?? originalMesh;
            if (mesh != null)
            {
                writer.WriteLine("#Points");
                foreach (int v in mesh.VertexIndices())
                {
                    var p = mesh.GetVertex(v);
                    double? original = originalMesh?.GetVertex(v).z;
                    double? design = designMesh?.GetVertex(v).z;
                    writer.WriteLine(string.Join(",", v.ToString(CultureInfo.InvariantCulture), "0",
                        format(p.x + meshOffset.X), format(p.y + meshOffset.Y), format(original), format(design)));
                }

                writer.WriteLine("#Surface");
                foreach (var t in mesh.Triangles())
                {
                    writer.WriteLine(string.Join(",", t.a, t.b, t.c));
                }
            }

            foreach (var layer in lineworkLayers ?? Enumerable.Empty<IExportAsLinework>())
            {
                foreach (var path in layer.ExportAsLinework())
                {
                    if (path.Path == null || path.Path.Count < 2) continue;
                    writer.WriteLine("#Feature " + token(path.Label));
                    foreach (var point in path.Path)
                    {
                        writer.WriteLine(format(point.X) + "," + format(point.Y));
                    }
                }
            }

            var labels = (markers ?? Enumerable.Empty<IExportAsMarkers>()).SelectMany(m => m.ExportMarkers()).ToList();
            if (labels.Count > 0)
            {
                writer.WriteLine("#Code");
                for (int i = 0; i < labels.Count; i++)
                {
                    var label = labels[i];
                    writer.WriteLine(string.Join(",", i.ToString(CultureInfo.InvariantCulture), "0",
                        format(label.Location.X), format(label.Location.Y), format(label.Value), "0", token(label.Label)));
                }
            }
            writer.Flush();
        }

        static string format(double? value)
        {
            return value == null || double.IsNaN(value.Value) ? "null" : value.Value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>The reader splits on commas, tabs and spaces, so they become underscores.</summary>
        static string token(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? "-" : Regex.Replace(text.Trim(), @"[,\t ]+", "_");
        }
    }
}
