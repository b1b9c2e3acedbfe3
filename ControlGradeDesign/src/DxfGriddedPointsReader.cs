/*
 * Reads the point entities of a DXF drawing as elevation samples, reprojects each one into a WGS84
 * UTM zone, infers a square cell size from their spacing and places them into a raster layer. Read
 * fills the samples and the grid geometry (origin, cell size, rows, columns) that Extent and
 * IsLonLat are derived from, and it sets the inherited zone fields when it detects or infers a
 * zone. GetUtmZone and GetElevations both call Read lazily and share the cached samples, so
 * whichever runs first does the reading. A different valid target zone passed to GetElevations
 * drops that cache and forces a fresh read in the target zone. GetElevations then writes the
 * samples into a grid and resamples cells under 0.5 units.
 */
namespace ControlGradeDesign
{
    using CommonLib.HelperCode;
    using ControlLayerManagement.Models;
    using DotSpatialHelpers;
    using DotSpatial.Projections;
    using MapLib;
    using netDxf;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;

    public class DxfGriddedPointsReader : ElevationsReader
    {
        #region Public Constants

        /// <summary>
        /// Z values at or above this are treated as no-data: Read drops such points, so they never
        /// reach the grid.
        /// </summary>
        public const double NULL_VALUE = 1.0E+38;

        /// <summary>
        /// Token delimiters for ParseDoubles; runs of delimiters collapse because empty tokens are
        /// discarded.
        /// </summary>
        public static char[] SEPARATOR = new char[] {',', ' ', '\t', ';'};

        #endregion

        #region Private Fields

        /// <summary>
        /// Cached result of Extent; Rect.Empty means the getter must rebuild it from the current
        /// grid geometry.
        /// </summary>
        private Rect _extent = Rect.Empty;

        #endregion

        #region Private Fields

        /// <summary>
        /// Samples from the last Read, already in UTM coordinates and without no-data points; null
        /// means the file has not been read yet.
        /// </summary>
        private List<XYZ> _samples;

        #endregion

        #region Public Properties

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        /// <summary>
        /// Minimum X and Y of the read points, which is the centre of the lower-left cell rather
        /// than its corner.
        /// </summary>
        public Point XY0 { get; private set; }

        public Rect Extent
        {
            get
            {
                // Some file extents may be degenerate (e.g. due to insufficient data points).
                if (_extent.IsEmpty)
                {
                    // The rectangle starts half a cell before the first point so that each point
                    // sits in the middle of its cell. Example: XY0 (100, 200), cell size 2, 3
                    // columns and 4 rows give a rect from (99, 199) that is 6 wide and 8 high.
                    _extent = new Rect(
                        XY0.X - CellWidth / 2.0,
                        XY0.Y - CellHeight / 2.0,
                        CellWidth * Columns,
                        CellHeight * Rows);
                }

                return _extent;
            }
        }

        /// <summary>
        /// True when both corners of Extent fall within longitude -180..180 and latitude -90..90,
        /// bounds included; a small projected extent near the origin also passes.
        /// </summary>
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
            return GetElevations(path, (ProjectionInfo) null, utmZone, utmNs, progressCallback, pixelSize);
        }

        /// <summary>
        /// Reads or reuses the samples, then builds a raster whose cells are at least pixelSize
        /// wide and writes each sample's Z into the cell that contains it; when several samples
        /// land in one cell, the last one in list order wins.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path
                                                         , ProjectionInfo projection
                                                         , int targetUtmZone = -1
                                                         , string targetUtmNs = null
                                                         , ProgressChangedEventHandler progressCallback = null
                                                         , double pixelSize = 2.0)
        {
            // A valid target zone is the zone to read into, so samples that GetUtmZone read in the
            // file's own zone are read again in the target zone.
            if (CoordsConvert.IsUtmZone(targetUtmZone) && (targetUtmZone != _utmZone || targetUtmNs != _utmZoneNs))
            {
                _utmZone = targetUtmZone;
                _utmZoneNs = targetUtmNs;
                _utmDetected = true;
                _samples = null;
                _extent = Rect.Empty;
            }

            // Read throws for a drawing without points or for points it cannot interpret without a
            // projection, and those exceptions reach the caller.
            if (_samples == null)
            {
                _samples = Read(path, projection);
            }

            // Save time and do nothing on empty files.
            if (_samples == null || _samples.CountIsLesserThan(2))
            {
                return null;
            }

            // This check tests the extent of the data that has been read. Read reprojects to UTM
            // both with a source projection and when it takes the points as latitude/longitude.
            if (projection == null && IsLonLat)
            {
                throw new Exception(
                    "It seems this data is in Lat/Lon? It must be in UTM. Tell your dealer you need it to be in LL and we will fix...");
            }

            // The grid is never finer than pixelSize, so with the default 2.0, data spaced 1 unit
            // apart goes into 2-unit cells, and neighbouring samples share a cell.
            double cellWidth = Math.Max(pixelSize, CellWidth);
            double cellHeight = Math.Max(pixelSize, CellHeight);

            // Counts are recomputed for the possibly coarser cell. Example: an extent 10 wide with
            // cell width 2 gives 10 / 2 + 1 = 6 columns.
            int columns = (int) (Extent.Width / cellWidth) + 1;
            int rows = (int) (Extent.Height / cellHeight) + 1;

            double minX1 = XY0.X - cellWidth / 2;
            double minY1 = XY0.Y - cellHeight / 2;

            var rasterStore = new RasterStoreFast();
            // The envelope starts half a cell before XY0 and spans the recomputed counts, matching
            // the index arithmetic in the loop below.
            rasterStore.Envelope = new Rect(minX1, minY1, cellWidth * columns, cellHeight * rows);

            // Cells that receive no sample keep the raster's own null value.
            double[,] grid = GridHelpers.InitializeGridWithValue(columns, rows, rasterStore.NullValue);
            
            double x, y, z;
            int col, row;

            for (int n = 0; n < _samples.Count; n++)
            {
                x = _samples[n].X;
                y = _samples[n].Y;
                z = _samples[n].Z;

                // Columns and rows are clamped only at the far (east and north) end, where points
                // can fall past the grid. Indices are not clamped at the other end.
                col = (int) Math.Floor((x - minX1) / cellWidth);
                if (col >= columns && columns > 0)
                {
                    col = columns - 1;
                }

                // The Y offset is flipped so that row 0 is the northern edge and rows increase
                // southward.
                row = rows - 1 - (int) Math.Floor((y - minY1) / cellHeight);
                if (row < 0 && rows > 0)
                {
                    row = 0;
                }

                if (z < NULL_VALUE)
                {
                    grid[col, row] = z;
                }
            }

            rasterStore.Grid = grid;
            // The zone is recorded on the raster only for a non-geographic extent and only when
            // the caller passed a valid target zone.
            if (!IsLonLat)
            {
                if (CoordsConvert.IsUtmZone(targetUtmZone))
                {
                    rasterStore.UTMZone = targetUtmZone;
                    rasterStore.UTMNS = targetUtmNs;
                }
            }
            
            RasterStore effectiveRaster = rasterStore;
            // Cells narrower or shorter than 0.5 are resampled to 0.5 before the layer is built.
            if (effectiveRaster.CellWidth < 0.5 || effectiveRaster.CellHeight < 0.5)
            {
                effectiveRaster = RasterMorphs.ResampleRasterStore(rasterStore, 0.5);
            }

            var layer = new ElevationLayerVariables(effectiveRaster)
            {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };

            return new List<LayerVariables> {layer};
        }

        /// <summary>
        /// Returns how many UTM zones the data spans and reports the chosen zone through the out
        /// parameters; once a zone is known, from Read or an earlier call, the cached answer is
        /// returned without touching the file.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs,
            ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;

            if (_utmDetected)
            {
                return _utmZonesSpan;
            }

            // Read can set the zone fields itself, so the outputs are refreshed after it runs.
            if (_samples == null)
            {
                _samples = Read(filename, existingProjection);
                utmZone = _utmZone;
                utmNs = _utmZoneNs;
            }

            if (IsLonLat)
            {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }

            return _utmZonesSpan;
        }

        /// <summary>
        /// Loads the DXF, converts every point into a WGS84 UTM projection and returns those with Z
        /// below NULL_VALUE, also setting XY0, the cell sizes, Columns and Rows. The source
        /// projection is the one passed in, or WGS84 geographic when the first point looks like
        /// longitude/latitude; the target zone is the inherited zone if one is already known,
        /// otherwise the zone of the first point.
        /// </summary>
        public List<XYZ> Read(string filename, ProjectionInfo originalProjection = null)
        {
            // Initialize them for safety.
            ProjectionInfo utmWgs84Projection = null;

            // A zone already chosen, by earlier detection or by a GetElevations target, fixes the
            // output projection before any point is read.
            if (_utmDetected)
            {
                string utmEpsg = "WGS1984UTMZone" + _utmZone + _utmZoneNs;
                utmWgs84Projection =
                    KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(utmEpsg);
            }

            double minX = double.MaxValue;
            double maxX = double.MinValue;

            double minY = double.MaxValue;
            double maxY = double.MinValue;

            double cellSize = double.MaxValue;

            double x0 = 0, y0 = 0;
            bool isFirstLine = true;

            var deserializedDocument = DxfDocument.Load(filename);

            // A null document counts as having no points and ends in the exception at the bottom.
            var valuesCount = deserializedDocument != null ? deserializedDocument.Points.Count() : 0;

            if (valuesCount > 0)
            {
                var samples = new List<XYZ>(valuesCount);
                double x, y, z;

                foreach (var point in deserializedDocument.Points)
                {
                    // originalProjection is assigned inside this branch or the branch throws, so
                    // it runs for the first point only.
                    if (originalProjection == null)
                    {
                        // The zone lookup runs on the first point as read: a point outside
                        // longitude -180 to 180 gives zone 0, so the data is not taken as
                        // latitude/longitude.
                        _utmZonesSpan = ImportUtility.GetLonLatUtmZone(new Rect(point.Position.X, point.Position.Y, 0, 0), out var utmZone, out var utmZoneNs);
                        if (utmZone != 0)
                        {
                            // An existing valid zone is kept, so a caller's target zone is not
                            // replaced by the first point's zone.
                            if (!CoordsConvert.IsUtmZone(_utmZone))
                            {
                                _utmZone = utmZone;
                                _utmZoneNs = utmZoneNs;
                            }

                            _utmDetected = true;
                            originalProjection = KnownCoordinateSystems.Geographic.World.WGS1984;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException(nameof(originalProjection), null,
                                "The original projection must be specified, or we cannot interpret the data.");
                        }
                    }

                    // Reached only when no zone was known beforehand; it runs once, because it
                    // leaves utmWgs84Projection set.
                    if (utmWgs84Projection == null)
                    {
                        // Get the first point in WGS84.
                        utmWgs84Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                        var xyzAux = DotSpatialReprojectHelpers.Reproject(new XYZPoint(point.Position.X, point.Position.Y, point.Position.Z), originalProjection, utmWgs84Projection);

                        // Use this point to make our UTM projection as a last resort.
                        _utmZone = CoordsConvert.GetUtmZone(xyzAux.Y, xyzAux.X);
                        // The hemisphere follows the sign of the reprojected latitude, and the
                        // equator counts as north.
                        _utmZoneNs = xyzAux.Y >= 0 ? "N" : "S";

                        _utmDetected = true;
                        string utmEpsg = "WGS1984UTMZone" + _utmZone + _utmZoneNs;
                        utmWgs84Projection =
                            KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(utmEpsg);
                    }

                    // Reproject the x & y to WGS84 UTM so we can compute cell size delta
                    var xyz = DotSpatialReprojectHelpers.Reproject(new XYZPoint(point.Position.X, point.Position.Y, point.Position.Z), originalProjection, utmWgs84Projection);

                    x = xyz.X;
                    y = xyz.Y;
                    z = xyz.Z;

                    // The first point seeds the bounds, so the double.MaxValue and double.MinValue
                    // starting values never end up in them.
                    if (isFirstLine)
                    {
                        minX = x;
                        maxX = x;
                        minY = y;
                        maxY = y;
                        isFirstLine = false;
                    }
                    else
                    {
                        // An else-if is enough because once the bounds are seeded, a value cannot
                        // be both below the minimum and above the maximum.
                        if (x < minX)
                        {
                            minX = x;
                        }
                        else if (x > maxX)
                        {
                            maxX = x;
                        }

                        if (y < minY)
                        {
                            minY = y;
                        }
                        else if (y > maxY)
                        {
                            maxY = y;
                        }
                    }

                    // The bounds above include no-data points, so the grid can extend over points
                    // that are not kept.
                    if (z < NULL_VALUE)
                    {
                        samples.Add(new XYZ(x, y, z));
                    }
                }

                // The cell size is the smallest non-zero Chebyshev step between points in file
                // order; a repeated point gives no step. Example: points at (0,0), (2,0) and
                // (2,2) give steps of 2 and 2, so the cell size is 2.
                isFirstLine = true;
                // Steps are measured between kept samples, so dropping a no-data point makes its
                // neighbours adjacent for this purpose.
                for (int n = 0; n < samples.Count; n++)
                {
                    if (isFirstLine)
                    {
                        isFirstLine = false;
                    }
                    else
                    {
                        double delta = Math.Max(Math.Abs(samples[n].X - x0), Math.Abs(samples[n].Y - y0));

                        if (delta > 0 && delta < cellSize)
                        {
                            cellSize = delta;
                        }
                    }

                    x0 = samples[n].X;
                    y0 = samples[n].Y;
                }

                XY0 = new Point(minX, minY);
                CellWidth = cellSize;
                CellHeight = cellSize;

                // Example: X from 100 to 110 with cell size 2 gives 10 / 2 + 1 = 6 columns, and
                // truncation drops any fractional remainder. If no non-zero step was found, the
                // cell size stays double.MaxValue and both counts become 1.
                Columns = (int) ((maxX - minX) / CellWidth) + 1;
                Rows = (int) ((maxY - minY) / CellHeight) + 1;

                return samples;
            }
            // Reached for a null document or a drawing with no point entities.
            throw new InvalidOperationException("There are no elevation points present in this file. You will need to use a different import method to read this file.");
        }

        /// <summary>
        /// Splits buffer on SEPARATOR and parses at most values.Length tokens into values using the
        /// current culture, returning how many tokens were considered; a token that fails to parse
        /// leaves that slot unchanged.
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
