/*
 * Carries drawing style for a feature: line and fill colors, line width, marker shape and marker
 * size. Each constructor sets only the members it takes, and the others keep their type defaults;
 * no constructor here applies the DEFAULT_ constants.
 */
using System;
using System.Drawing;

namespace GeoImageLib.DataSources
{
    public class SymbolInfo
    {
        /// <summary>
        /// The color defaults are stored as 32-bit unsigned values, not as the Color type that the
        /// properties below use.
        /// </summary>
        public const uint DEFAULT_LINE_COLOR = 0xFF202020;
        public const uint DEFAULT_LINE_WIDTH = 1;
        public const uint DEFAULT_FILL_COLOR = 0xFF00FFFF;
        public const uint DEFAULT_MARKER_COLOR = 0xFFFF0000;
        public const int DEFAULT_MARKER_SIZE = 7;
        public const MarkerShape DEFAULT_MARKER_SHAPE = MarkerShape.Circle;

        public SymbolInfo()
        {
        }

        public SymbolInfo(Color fill)
        {
            FillColor = fill;
        }

        public SymbolInfo(Color fillColor, Color outlineColor, int width)
        {
            FillColor = fillColor;
            LineColor = outlineColor;
            // Only a negative width throws, so a width of zero is accepted.
            if (width < 0)
                throw new ArgumentException("Invalid value for width.", nameof(width));
            LineWidth = width;
        }

        public SymbolInfo(Color lineColor, int width)
        {
            LineColor = lineColor;
            if (width < 0)
                throw new ArgumentException("Invalid value for width.", nameof(width));
            LineWidth = width;
        }

        public SymbolInfo(MarkerShape shape, Color color, int size)
        {
            MarkerShape = shape;
            FillColor = color;
            // Only a negative size throws, so a marker size of zero is accepted.
            if (size < 0)
                throw new ArgumentException("Invalid value for size.", nameof(size));
            MarkerSize = size;
        }

        public Color LineColor { get; set; }

        public Color FillColor { get; set; }

        public int LineWidth { get; set; }

        public MarkerShape MarkerShape { get; set; }

        public int MarkerSize { get; set; }
    }
}
