using System.Collections.Generic;
using System.Windows;

namespace MapLib
{
    public static class SerializableGridLayerHelpers
    {
        /// <summary>
        /// A raster with a copy of the layer's grid, so editing it leaves the layer alone.
        /// </summary>
        public static RasterStoreFast ToRasterStore(this SerializableGridLayer layer, string name = "Serialized Grid")
        {
            return new RasterStoreFast
            {
                RasterName = name,
                NullValue = layer.NullValue,
                Envelope = layer.Envelope,
                UTMZone = layer.UtmZone,
                UTMNS = layer.UtmNS,
                Grid = layer.Grid?.CloneGrid()
            };
        }

        /// <summary>
        /// A copy of the layer holding the grid passed, or a copy of its own grid when none is.
        /// </summary>
        public static SerializableGridLayer Clone(this SerializableGridLayer layer, double[,] grid = null)
        {
            return new SerializableGridLayer
            {
                NullValue = layer.NullValue,
                PixelSize = layer.PixelSize,
                Origin = layer.Origin,
                UtmZone = layer.UtmZone,
                UtmNS = layer.UtmNS,
                GridStringFormat = layer.GridStringFormat,
                Grid = grid ?? layer.Grid?.CloneGrid()
            };
        }

        /// <summary>
        /// The layer resampled to cells of newPixelSize on a whole-cell envelope.
        /// </summary>
        public static SerializableGridLayer Resample(this SerializableGridLayer layer, double newPixelSize, string name)
        {
            var resampled = RasterMorphs.ResampleRasterStore(layer.ToRasterStore(name), newPixelSize).ToSerializableGridLayer();
            resampled.GridStringFormat = layer.GridStringFormat;
            return resampled;
        }

        /// <summary>
        /// The layer moved onto a whole-cell envelope of pixelSize cells.
        /// </summary>
        public static SerializableGridLayer NormalizeFootprint(this SerializableGridLayer layer, double pixelSize)
        {
            var normalized = RasterMorphs.NormalizeFootprint(layer.ToRasterStore(), pixelSize).ToSerializableGridLayer();
            normalized.GridStringFormat = layer.GridStringFormat;
            return normalized;
        }

        /// <summary>
        /// A layer over the boundary's bounding box, snapped to whole cells, with every cell null.
        /// </summary>
        public static SerializableGridLayer CreateEmptySerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double cellSize, int utmZone, string utmNs)
        {
            var grid = GridHelpers.InitializeGridBasedOnBoundary(boundary, out Rect envelope, nullValue, cellSize);
            return new SerializableGridLayer
            {
                NullValue = nullValue,
                PixelSize = cellSize,
                Origin = new Point(envelope.X, envelope.Y),
                UtmZone = utmZone,
                UtmNS = utmNs,
                Grid = grid
            };
        }

        /// <summary>
        /// Like CreateEmptySerializableGridLayerFromBoundary, with the cells whose centres lie
        /// inside the boundary set to defaultValue.
        /// </summary>
        public static SerializableGridLayer CreateDefaultSerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double defaultValue, double cellSize, int utmZone, string utmNs)
        {
            var layer = CreateEmptySerializableGridLayerFromBoundary(boundary, nullValue, cellSize, utmZone, utmNs);
            var grid = layer.Grid;
            var bits = RasterMorphs.GetPolygonBitArrayByScanline(grid, layer.Envelope, boundary);
            int columns = grid.GetLength(0);
            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    grid[i % columns, i / columns] = defaultValue;
                }
            }
            layer.Grid = grid;
            return layer;
        }
    }
}
