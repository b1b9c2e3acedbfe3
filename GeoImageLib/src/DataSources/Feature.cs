/*
 * Groups one or more coordinate arrays (parts) with a shape type and optional symbology; the
 * single-array constructor wraps its array as a one-part list.
 */
using System.Collections.Generic;

namespace GeoImageLib.DataSources
{
    public class Feature
    {
        public Feature(double[] part, ShapeType type, SymbolInfo symbol)
            : this(new List<double[]> {part}, type, symbol) { }

        public Feature(List<double[]> parts, ShapeType type, SymbolInfo symbol)
        {
            Parts = parts;
            ShapeType = type;
            SymbolInfo = symbol;
        }

        public ShapeType ShapeType { get; }

        public List<double[]> Parts { get; }

        public SymbolInfo SymbolInfo { get; }
    }
}
