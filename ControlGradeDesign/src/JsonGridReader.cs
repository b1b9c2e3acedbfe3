/*
 * Loads an elevation grid from a JSON grid file into a raster store and returns it as an elevation
 * layer. Read keeps the raster in a field and copies its geometry into Rows, Columns, the cell
 * sizes and XY0, which Extent and IsLonLat use. GetElevations and GetUtmZone both read lazily
 * through that field, so the file is parsed at most once per instance. GetUtmZone takes the zone
 * straight from the raster and reports a span of one zone.
 */
namespace ControlGradeDesign
{
    using ControlLayerManagement.Models;
    using DotSpatial.Projections;
    using JsonGridLib;
    using MapLib;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;

    public class JsonGridReader : ElevationsReader
    {
        #region Public Constants
        public const double NULL_VALUE = 1.0E+38;

        public static char[] SEPARATOR = new char[] { ',', ' ', '\t', ';' };
        #endregion

        #region Private Fields

        private Rect _extent = Rect.Empty;

        /// <summary>
        /// Raster from the last Read; null means the file has not been read yet.
        /// </summary>
        private RasterStore _rasterStore = null;

        #endregion

        #region Public Properties

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        /// <summary>
        /// Set by Read from the envelope's X and Y.
        /// </summary>
        public Point XY0 { get; private set; }

        public Rect Extent
        {
            get
            {
                // Some file extents may be degenerate (e.g. due to insufficient data points).
                if (_extent.IsEmpty)
                {
                    // Before Read runs, XY0 and the cell sizes are zero, so this caches a
                    // zero-sized rectangle at the origin until Read clears it.
                    _extent = new Rect(
                        XY0.X - CellWidth / 2.0,
                        XY0.Y - CellHeight / 2.0,
                        CellWidth * Columns,
                        CellHeight * Rows);
                }

                return _extent;
            }
        }

        private bool IsLonLat
        {
            get
            {
                double x1 = Extent.X;
                double y1 = Extent.Y;

                double x2 = x1 + Extent.Width;
                double y2 = y1 + Extent.Height;

                return x1 >= -180.0
                    && x1 <= 180.0
                    && x2 >= -180.0
                    && x2 <= 180.0
                    && y1 >= -90.0
                    && y1 <= 90.0
                    && y2 >= -90.0
                    && y2 <= 90.0;
            }
        }

        #endregion

        #region Public Methods and Operators

        public override List<LayerVariables> GetElevations(string path
                                                         , int utmZone = -1
                                                         , string utmNs = null
                                                         , ProgressChangedEventHandler progressCallback = null
                                                         , double pixelSize = 2.0)
        {
            // Parsing errors from Read reach the caller; a raster that was read is reused on later
            // calls.
            if (_rasterStore == null)
            {
                _rasterStore = Read(path);
            }

            // Save time and do nothing on empty files.
            if (_rasterStore == null)
            {
                return null;
            }

            // This check runs after Read, so it tests the extent of the grid read from the file.
            if (IsLonLat)
            {
                throw new Exception("It seems this data is in Lat/Lon? It must be in UTM. Tell your dealer you need it to be in LL and we will fix...");
            }

            // Cells narrower or shorter than 0.5 are resampled to 0.5; otherwise the stored raster
            // itself is handed to the layer.
            var effectiveRaster = _rasterStore;
            if (_rasterStore.CellWidth < 0.5 || _rasterStore.CellHeight < 0.5)
            {
                effectiveRaster = RasterMorphs.ResampleRasterStore(_rasterStore, 0.5);
            }

            var layer = new ElevationLayerVariables(effectiveRaster)
            {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };

            return new List<LayerVariables> { layer };
        }

        public override List<LayerVariables> GetElevations(string path
                                                         , ProjectionInfo projection
                                                         , int targetUtmZone = -1
                                                         , string targetUtmNs = null
                                                         , ProgressChangedEventHandler progressCallback = null
                                                         , double pixelSize = 2.0)
        {
            return null;
        }

        public override int GetUtmZone(string filename, out int utmZone, out string utmNs,
            ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;

            // Once a zone is cached, the file is not read again.
            if (_utmDetected)
            {
                return _utmZonesSpan;
            }

            if (_rasterStore == null)
            {
                _rasterStore = Read(filename);
            }

            _utmZonesSpan = 1;
            // The zone and hemisphere come directly from the raster as read.
            _utmZone = _rasterStore.UTMZone;
            _utmZoneNs = _rasterStore.UTMNS;
            _utmDetected = true;
            utmZone = _utmZone;
            utmNs = _utmZoneNs;

            return _utmZonesSpan;
        }

        /// <summary>
        /// Throws on a null name; otherwise it parses the file and clears the cached extent so that
        /// Extent is rebuilt from the new geometry.
        /// </summary>
        public RasterStore Read(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }
            var raster = JsonGridRead.Read<RasterStoreFast>(filename);
            Columns = raster.ColumnCount;
            Rows = raster.RowCount;
            CellHeight = raster.CellHeight;
            CellWidth = raster.CellWidth;
            XY0 = new Point(raster.Envelope.X, raster.Envelope.Y);
            _extent = Rect.Empty;
            return raster;

        }

        /// <summary>
        /// Splits on SEPARATOR and parses at most values.Length tokens with the current culture; a
        /// token that fails leaves its slot unchanged, and the count of tokens considered is
        /// returned.
        /// </summary>
        public static int ParseDoubles(string buffer, double[] values)
        {
            if (string.IsNullOrEmpty(buffer))
            {
                return 0;
            }

            string[] tokens = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            int count = Math.Min(values.Length, tokens.Length);

            for (int n = 0; n < count; n++)
            {
                if (double.TryParse(tokens[n], out double value))
                {
                    values[n] = value;
                }
            }

            return count;
        }

        #endregion
    }
}
