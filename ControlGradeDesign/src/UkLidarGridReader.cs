/*
 * Loads an ESRI-style ASCII elevation grid given in British National Grid coordinates and returns
 * it as a single elevation layer on a UTM grid. Read parses the fixed-order header and then the
 * cell values into _grid. The first call also reprojects the grid extent to WGS84 to pick and
 * cache a UTM zone. reprojectGrid then moves every valid cell into that zone and resamples it onto
 * a new 2-unit grid by nearest neighbour, rewriting the geometry properties. GetElevations and
 * GetUtmZone both go through Read, and GetUtmZone reads only the header when no zone is cached
 * yet.
 */
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using DotSpatialHelpers;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using TwoDTree.Double;

namespace ControlGradeDesign
{
    public class UkLidarGridReader : ElevationsReader
    {
        /// <summary>
        /// Nodata marker used when the header has no NODATA_value line.
        /// </summary>
        public const double NULL_VALUE = -9999;

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        public Point XY0 { get; private set; }
        /// <summary>
        /// Built lazily from the cell-centre origin XY0, and reset to Empty whenever XY0 or the
        /// cell size changes. Example: XY0 (1001, 2001), cell 2, 3 columns, 2 rows gives Rect(1000,
        /// 2000, 6, 4).
        /// </summary>
        public Rect Extent { get {
                if (_extent.IsEmpty)
                {
                    _extent = new Rect(XY0.X - CellWidth / 2, XY0.Y - CellHeight / 2, CellWidth * Columns, CellHeight * Rows);
                }
                return _extent; } }

        /// <summary>
        /// Indexed [column, row], with row 0 being the first data line of the file.
        /// </summary>
        private double[,] _grid;

        RasterStore _rasterStore = null;

        /// <summary>
        /// Source projection for the file coordinates, built from the transverse Mercator
        /// definition below; zone detection converts from it to _wgs1984.
        /// </summary>
        private ProjectionInfo _britishNationalGridOsgb36 = ProjectionInfo.FromProj4String(BritishNationalGridOsgb36String);
        private ProjectionInfo _wgs1984 = KnownCoordinateSystems.Geographic.World.WGS1984;

        private const string BritishNationalGridOsgb36String = "+proj=tmerc +lat_0=49 +lon_0=-2 +k=0.9996012717 +x_0=400000 +y_0=-100000 +ellps=airy +towgs84=446.448,-125.157,542.060,0.1502,0.2470,0.8421,-20.4894 +units=m +no_defs";
        private Rect _extent = Rect.Empty;
        /// <summary>
        /// Only the space character splits tokens, so tab-separated values would not be split.
        /// </summary>
        public static char[] SEPARATOR = new char[] { ' ' };

        /// <summary>
        /// The file is read and reprojected in Read. If either cell dimension of the result is
        /// below 0.5, it is resampled to 0.5 by RasterMorphs before being wrapped in the layer.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {
            _rasterStore = Read(path);
            if (_rasterStore == null)
            {
                return null;
            }
            RasterStore store = _rasterStore;
            if (_rasterStore.CellWidth < 0.5 || _rasterStore.CellHeight < 0.5)
            {
                store = RasterMorphs.ResampleRasterStore(_rasterStore, 0.5);
            }
            ElevationLayerVariables layer = new(store)
            {
                DisplayName = "Elevations",
                SourceFile = path
            };

            return new List<LayerVariables>() { layer };
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {
            return null;
        }
        /// <summary>
        /// Returns the cached zone when one is already known. Otherwise it reads the file with
        /// readElevations false, which parses the header and detects the zone but leaves the grid
        /// untouched.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected)
            {
                return _utmZonesSpan;
            }
            Read(filename, false);
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            return _utmZonesSpan;
        }

        /// <summary>
        /// Header lines must come in the order ncols, nrows, x origin, y origin, cellsize. A
        /// missing or misnamed line leaves the matching property at its value from any earlier
        /// read.
        /// </summary>
        public RasterStore Read(string filename, bool readElevations = true)
        {
            var rasterStore = new RasterStore();
            using (var reader = new StreamReader(filename, Encoding.ASCII))
            {
                string name;
                int value;
                double valueF;
                if (TryParseNamedValue(reader.ReadLine(), out name, out value) && string.Compare(name, "ncols", true) == 0)
                {
                    Columns = value;
                }
                if (TryParseNamedValue(reader.ReadLine(), out name, out value) && string.Compare(name, "nrows", true) == 0)
                {
                    Rows = value;
                }
                double x0 = 0, y0 = 0;
                bool containsXLL = false;
                bool containsYLL = false;
                if (TryParseNamedValue(reader.ReadLine(), out name, out valueF))
                {
                    if (string.Compare(name, "xllcenter", true) == 0)
                    {
                        x0 = valueF;
                    }
                    else if (string.Compare(name, "xllcorner", true) == 0)
                    {
                        x0 = valueF;
                        containsXLL = true;
                    }
                }
                if (TryParseNamedValue(reader.ReadLine(), out name, out valueF))
                {
                    if (string.Compare(name, "yllcenter", true) == 0)
                    {
                        y0 = valueF;
                    }
                    else if (string.Compare(name, "yllcorner", true) == 0)
                    {
                        y0 = valueF;
                        containsYLL = true;
                    }
                }
                if (TryParseNamedValue(reader.ReadLine(), out name, out valueF))
                {
                    if (string.Compare(name, "cellsize", true) == 0)
                    {
                        CellWidth = valueF;
                        CellHeight = valueF;
                    }
                }

                // valueF still holds the number from the cellsize line, so a corner origin is
                // moved half a cell to the first cell centre. Example: xllcorner 1000, cellsize 2
                // gives x0 = 1001.
                if (containsXLL)
                {
                    x0 += valueF / 2;
                }
                if (containsYLL)
                {
                    y0 += valueF / 2;
                }

                XY0 = new Point(x0, y0);
                _extent = Rect.Empty;

                // The NODATA_value line is optional. If this line is not one, it is kept as the
                // first data line.
                string data = reader.ReadLine();
                double noDataValue = NULL_VALUE;
                if (TryParseNamedValue(data, out name, out valueF) && string.Compare(name, "nodata_value", true) == 0)
                {
                    noDataValue = valueF;
                    data = reader.ReadLine();
                }

                // Zone detection runs once per reader, using the lower-left and upper-right extent
                // corners converted to longitude and latitude.
                if (!_utmDetected)
                {
                    var (x1, y1, _) = DotSpatialReprojectHelpers.Reproject(Extent.X, Extent.Y, 1, _britishNationalGridOsgb36, _wgs1984);
                    var (x2, y2, _) = DotSpatialReprojectHelpers.Reproject(Extent.X + Extent.Width, Extent.Y + Extent.Height, 1, _britishNationalGridOsgb36, _wgs1984);
                    _utmZonesSpan = ImportUtility.GetLonLatUtmZone(new Point(x1, y1), new Point(x2, y2), out int zone, out string ns);
                    _utmZone = zone;
                    _utmZoneNs = ns;
                    _utmDetected = true;
                }

                int row = 0;
                if (readElevations)
                {
                    // Every cell starts at the store's null value, so nodata cells and rows
                    // missing from a short file stay null.
                    _grid = GridHelpers.InitializeGridWithValue(Columns, Rows, rasterStore.NullValue);
                    List<double> elevs = new(Columns);
                    while (data != null && row < Rows)
                    {
                        // ParseDoubles returns null for an empty line, which is then skipped.
                        double[] values = ParseDoubles(data);
                        if (values != null && values.Length > 0)
                        {
                            elevs.AddRange(values);
                            // Values are pooled across lines, so a row may span several lines or a
                            // line may hold more than one row. Example: 4 columns and a line of 6
                            // values fill one row and carry 2 values over.
                            while (elevs.Count >= Columns)
                            {
                                for (int col = 0, n = Columns; col < n; col++)
                                {
                                    double elev = elevs[col];
                                    if (elev != noDataValue)
                                    {
                                        _grid[col, row] = elev;
                                    }
                                }
                                elevs.RemoveRange(0, Columns);
                                row++;
                                if (row >= Rows)
                                {
                                    break;
                                }
                            }
                        }
                        data = reader.ReadLine();
                    }

                    // This must run before the store fields are set, because it replaces _grid,
                    // the cell size, Rows, Columns and XY0, and so also the Extent used for
                    // Envelope.
                    reprojectGrid(rasterStore.NullValue);

                    rasterStore.Envelope = Extent;
                    rasterStore.UTMZone = _utmZone;
                    rasterStore.UTMNS = _utmZoneNs;
                    rasterStore.DataUnits = "METERS";
                    rasterStore.SetGrid(_grid);
                }
                reader.Close();
            }
            return rasterStore;
        }
        private void reprojectGrid(double nullValue)
        {
            ProjectionInfo britishNationalGridOsgb36 = ProjectionInfo.FromProj4String(BritishNationalGridOsgb36String);
            // Target projection built from the detected UTM zone and hemisphere, despite the local
            // name.
            ProjectionInfo wgs1984 = ProjectionInfo.FromProj4String(DotSpatialReprojectHelpers.FormatProj4String(_utmZone, _utmZoneNs));

            // Reshape grid to points to fit a new grid
            PointsStore pointsStore = new();
            for (int row = 0; row < _grid.GetLength(1); row++)
            {
                for (int col = 0; col < _grid.GetLength(0); col++)
                {
                    if (_grid[col, row] != nullValue)
                    {
                        // Get original coordinates
                        Point point = RasterMorphs.GridPoint2UTM(_grid, Extent, col, row);

                        // Reproject to UTM
                        var (lonG, latG, _) = DotSpatialReprojectHelpers.Reproject(point.X, point.Y, _grid[col, row], britishNationalGridOsgb36, wgs1984);
                        // Stored with the projected coordinates and the original elevation. These
                        // points feed the nearest-neighbour lookup below.
                        pointsStore.AddPoint(new XYZPoint(lonG, latG, _grid[col, row]));
                    }
                }
            }
            // Output cell size is fixed at 2 units. The extent is snapped outward to multiples of
            // it. Example: minimum X 401003.7 becomes 401002.
            double cellSize = 2;
            Rect extent = new()
            {
                X = Math.Floor(pointsStore.XStats.Minimum / cellSize) * cellSize,
                Y = Math.Floor(pointsStore.YStats.Minimum / cellSize) * cellSize,
            };
            extent.Width = Math.Ceiling(pointsStore.XStats.Maximum / cellSize) * cellSize - extent.X;
            extent.Height = Math.Ceiling(pointsStore.YStats.Maximum / cellSize) * cellSize - extent.Y;

            int rows = Convert.ToInt32(extent.Height / cellSize);
            int columns = Convert.ToInt32(extent.Width / cellSize);

            double[,] finalGrid = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);

            // Squared search radius equal to one source cell, read before CellWidth is
            // overwritten. Example: 1 m source cells accept points within 1 m.
            double distance = CellWidth * CellWidth;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    double x = extent.X + col * cellSize + cellSize / 2;
                    // Rows run from the top, so row 0 is the northern edge of the new extent.
                    double y = extent.Y + extent.Height - row * cellSize - cellSize / 2;

                    TwoDTree<double>.D2Node nearestPoint = pointsStore.PointsTwoDTree.NearestNode(x, y);

                    double thisDistance = (nearestPoint.Point.X - x) * (nearestPoint.Point.X - x) +
                        (nearestPoint.Point.Y - y) * (nearestPoint.Point.Y - y);
                    // When the nearest point is too far away, the cell stays null. The loop also
                    // jumps ahead about distance divided by cellSize cells, always at least one.
                    // Example: a point 9 units away gives Convert.ToInt32(4.5) = 4, so 4 columns
                    // are passed, counting the current one.
                    if (thisDistance > distance)
                    {
                        col += Math.Max(Convert.ToInt32(Math.Sqrt(thisDistance) / cellSize), 1) - 1;
                        continue;
                    }

                    finalGrid[col, row] = nearestPoint.Value;
                }
            }
            CellWidth = cellSize;
            CellHeight = cellSize;
            Rows = finalGrid.GetLength(1);
            Columns = finalGrid.GetLength(0);
            // The new origin is the centre of the lower-left cell. Clearing _extent makes Extent
            // rebuild from it.
            XY0 = new Point(extent.X + CellWidth / 2, extent.Y + CellHeight / 2);
            _extent = Rect.Empty;
            _grid = finalGrid;
        }
        /// <summary>
        /// The first token becomes the name even when the value is missing or fails to parse. The
        /// method returns false for an empty line, fewer than two tokens or a non-integer value.
        /// </summary>
        public static bool TryParseNamedValue(string buffer, out string name, out int value)
        {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer))
            {
                return false;
            }
            var split = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 0)
            {
                name = split[0];
            }
            if (split.Length < 2)
            {
                return false;
            }
            return int.TryParse(split[1], out value);
        }
        public static bool TryParseNamedValue(string buffer, out string name, out double value)
        {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer))
            {
                return false;
            }
            var split = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 0)
            {
                name = split[0];
            }
            if (split.Length < 2)
            {
                return false;
            }
            // Parsing uses the invariant culture, so the decimal point is '.', and thousands
            // separators are accepted.
            return double.TryParse(split[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// A token that fails to parse leaves 0 in its slot rather than being dropped, so column
        /// positions are kept. A line of only spaces gives an empty array.
        /// </summary>
        public static double[] ParseDoubles(string buffer)
        {
            if (string.IsNullOrEmpty(buffer))
            {
                return null;
            }
            var split = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            var output = new double[split.Length];
            for (int k = 0; k < split.Length; k++)
            {
                if (double.TryParse(split[k], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v))
                {
                    output[k] = v;
                }
            }
            return output;
        }
    }
}
