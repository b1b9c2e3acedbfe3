/*
 * Reads an ESRI ASCII grid into a RasterStore and turns it into one elevation layer. Read parses
 * the six-line header in a fixed order, fills the size, cell and origin properties, and then fills
 * a [column,row] grid row by row. GetElevations calls Read and reprojects to UTM if the extent
 * falls within longitude/latitude ranges. It then resamples to an acceptable cell size. GetUtmZone
 * reads only the header and caches the detected zone in the inherited fields, so later calls
 * return at once. Extent is cached on first use, so it must not be read before Read has set XY0,
 * CellWidth, CellHeight, Rows and Columns.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using MapLib;
using DotSpatial.Projections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;

namespace ControlGradeDesign {
    public class EsriAsciiGridReader : ElevationsReader {

        /// <summary>
        /// Only the space character splits tokens, both in the header parser and in ParseDoubles.
        /// </summary>
        public static char[] SEPARATOR = new char[] { ' ' };
        /// <summary>
        /// Used as the no-data marker when the header has no nodata_value line.
        /// </summary>
        public const double NULL_VALUE = -9999;
        private double[,] _grid;
        /// <summary>
        /// Rect.Empty marks the extent as not yet computed; once Extent fills it, the value is kept
        /// for the life of the instance.
        /// </summary>
        private Rect _extent = Rect.Empty;
        private RasterStore _rasterStore;
        private ProgressChangedEventHandler _progressCallback;

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        /// <summary>
        /// Centre of the lower-left cell; Read shifts a corner coordinate by half a cell to get
        /// here.
        /// </summary>
        public Point XY0 { get; private set; }
        public Rect Extent {
            get {
                if (_extent.IsEmpty) {
                    // Grows the centre point outward by half a cell. For example, XY0 (105,205)
                    // with cell size 10 and 4 columns by 3 rows gives X 100, Y 200, width 40 and
                    // height 30.
                    _extent = new Rect(XY0.X - CellWidth/2, XY0.Y - CellHeight/2, CellWidth * Columns, CellHeight * Rows);
                }
                return _extent;
            }
        }

        /// <summary>
        /// Checks only that all four edges lie within ±180 and ±90, so any extent inside those
        /// bounds counts as geographic, whatever its units.
        /// </summary>
        private bool _isLonLat {
            get {
                var left = Extent.X;
                var bottom = Extent.Y;
                var right = left + Extent.Width;
                var top = bottom + Extent.Height;
                return (left >= -180 && left <= 180 && right >= -180 && right <= 180 &&
                        bottom >= -90 && bottom <= 90 && top >= -90 && top <= 90);
            }
        }

        /// <summary>
        /// Reads the file, reprojects geographic grids to the requested UTM zone, and resamples
        /// when needed. Returns a single elevation layer, or null if Read returned null.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            _progressCallback = progressCallback;
            _rasterStore = Read(path);
            if (_rasterStore == null) return null; //read failed
            // if not utm reproject to utm
            RasterStore rasterStore;
            if (_isLonLat) {
                // REPROJECT TO UTM
                progressCallback?.Report(this, 90, "Reprojecting " + Path.GetFileName(path));
                // choose the grid cell size closest to the native LL size so we do not exceed memory when upscaling near poles or down
                var cellSize = GridHelpers.GetNearestAcceptableGridCellSize(ImportUtility.GetAverageLonLatGridCellSizeinMeters(_rasterStore.GetGrid(), _rasterStore.Envelope, utmZone, utmNs), true);
                // Convert to UTM
                double[,] utmGrid;
                Rect utmEnvelope;
                // Replaces the store's grid and envelope with the UTM versions, keeping the
                // store's null value for empty cells.
                LlGrid2UtmGrid.ReprojectLlToUtm(_rasterStore.GetGrid(), _rasterStore.Envelope, _rasterStore.NullValue, out utmGrid, out utmEnvelope, 
                    cellSize, utmZone, utmNs, progressCallback);
                _rasterStore.SetGrid(utmGrid);
                _rasterStore.UTMZone = utmZone;
                _rasterStore.UTMNS = utmNs;
                _rasterStore.Envelope = utmEnvelope;
            } else {
                // Projected grids keep their coordinates; only the zone labels are attached.
                _rasterStore.UTMZone = utmZone;
                _rasterStore.UTMNS = utmNs;
            }

            // resample to a reasonable size
            rasterStore = _rasterStore;
            var nearestGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(_rasterStore.CellWidth,true);
            // Resamples when the cell width is not itself an acceptable size, or when the
            // envelope's X or Y origin is not a multiple of that size. This keeps cells aligned to
            // that size.
            if ((_rasterStore.CellWidth != nearestGridCellSize || (!GridHelpers.NumberIsAMultipleOfGridCellSize(_rasterStore.Envelope.X, nearestGridCellSize) || !GridHelpers.NumberIsAMultipleOfGridCellSize(_rasterStore.Envelope.Y, nearestGridCellSize)))) {
                progressCallback?.Invoke(this, new ProgressChangedEventArgs(95, "Resampling " + Path.GetFileName(path)));
                rasterStore = RasterMorphs.ResampleRasterStore(_rasterStore, nearestGridCellSize);
            }

            var layerVariables = new ElevationLayerVariables(rasterStore) {
                DisplayName = "Elevations",
                SourceFile = path,
            };

            return new List<LayerVariables> { layerVariables };
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            return null;
        }

        /// <summary>
        /// Returns the cached span once detection has run. If the header is not geographic, it
        /// returns the stored span and zone fields as they were, and detection stays unset.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null) {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected) return _utmZonesSpan;
            // Passing false parses only the header, which is enough for Extent.
            Read(filename, false);
            if (_isLonLat) {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }
            return _utmZonesSpan;
        }


        /// <summary>
        /// Parses the header and, when readElevations is true, the data values. Returns a
        /// RasterStore whose envelope comes from Extent and whose grid holds the parsed cells.
        /// </summary>
        public RasterStore Read(string filename, bool readElevations = true) {
            var rs = new RasterStore();
            using (var reader = new StreamReader(filename, Encoding.ASCII)) {
                string name;
                int ivalue;

                // read header
                //first line either ncols or nrows
                if (TryParseNamedValue(reader.ReadLine(), out name, out ivalue) && string.Compare(name, "ncols", true) == 0) {
                    Columns = ivalue;
                }

                if (TryParseNamedValue(reader.ReadLine(), out name, out ivalue) && string.Compare(name, "nrows", true) == 0) {
                    Rows = ivalue;
                }

                var x = 0.0;
                var y = 0.0;
                var readXCorner = false;
                var readYCorner = false;

                //can be xllcenter or xllcorner at least
                double dvalue;
                if (TryParseNamedValue(reader.ReadLine(), out name, out dvalue)) {
                    if (string.Compare(name, "xllcenter", true) == 0) {
                        x = dvalue;
                    } else if (string.Compare(name, "xllcorner", true) == 0) {
                        x = dvalue;
                        readXCorner = true;
                    }
                }

                if (TryParseNamedValue(reader.ReadLine(), out name, out dvalue)) {
                    if (string.Compare(name, "yllcenter", true) == 0) {
                        y = dvalue;
                    } else if (string.Compare(name, "yllcorner", true) == 0) {
                        y = dvalue;
                        readYCorner = true;
                    }
                }

                // Cells are taken as square; cellsize sets both width and height.
                if (TryParseNamedValue(reader.ReadLine(), out name, out dvalue) && string.Compare(name, "cellsize", true) == 0) {
                    CellWidth = dvalue;
                    CellHeight = dvalue; // assume square
                }

                // dvalue still holds cellsize here, so a corner is moved to the first cell centre.
                // For example, xllcorner 100 with cellsize 10 gives x 105.
                if (readXCorner) {
                    x += dvalue/2;
                }

                if (readYCorner) {
                    y += dvalue/2;
                }

                XY0 = new Point(x, y);

                // read the first values
                var buffer = reader.ReadLine();

                var nullvalue = NULL_VALUE;
                // nodata_value is optional. Without it, the line already read is the first data
                // row and the default marker applies.
                if (TryParseNamedValue(buffer, out name, out dvalue) && string.Compare(name, "nodata_value", true) == 0) {
                    nullvalue = dvalue;
                    buffer = reader.ReadLine();
                }

                // initialize the raster
                rs.Envelope = this.Extent;

                // read data until end of buffer
                var row = 0;
                if (readElevations) {
                    // Each value takes at least one byte, so a product larger than the file size
                    // in bytes means the header is inconsistent. The long cast keeps the product
                    // from overflowing.
                    if (Columns < 0 || Rows < 0 || (long)Columns * Rows > reader.BaseStream.Length) {
                        throw new InvalidDataException("The grid dimensions in this ASCII grid file do not match the file size.");
                    }
                    // Cells not filled below keep the store's null value, including cells holding
                    // the file's no-data value.
                    _grid = GridHelpers.InitializeGridWithValue(Columns, Rows, rs.NullValue);
                    var list = new List<double>(Columns);
                    // Values are pooled across lines, so a grid row may be split over several text
                    // lines, or several rows may share one line.
                    while (buffer != null) {
                        var values = ParseDoubles(buffer);
                        if (values != null && values.Length > 0) {
                            list.AddRange(values);

                            // save the row
                            if (list.Count >= Columns) {
                                // The first Columns pooled values form one grid row; any extra
                                // values stay in the list for the next row.
                                for (var i = 0; i < Columns; i++) {
                                    var v = list[i];
                                    // The grid is indexed [column,row], with the first data row in
                                    // the file stored at row index 0.
                                    if (v != nullvalue) _grid[i, row] = v;
                                }

                                // remove the row
                                list.RemoveRange(0, Columns);
                                row++;

                                // done?
                                if (row >= Rows) break;
                            }
                        }

                        buffer = reader.ReadLine();
                    }
                    rs.SetGrid(_grid);
                }
                reader.Close();
            }

            return rs;
        }

        /// <summary>
        /// Returns false for an empty line or one with fewer than two tokens, but name is still set
        /// from the first token when present. Uses int.TryParse with the current culture.
        /// </summary>
        public static bool TryParseNamedValue(string buffer, out string name, out int value) {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer)) return false;

            var parts = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0) name = parts[0];
            if (parts.Length < 2) return false;
            return int.TryParse(parts[1], out value);
        }

        /// <summary>
        /// Same as the int overload, but parses with the invariant culture and accepts exponents
        /// and thousands separators.
        /// </summary>
        public static bool TryParseNamedValue(string buffer, out string name, out double value) {
            name = null;
            value = 0;
            if (string.IsNullOrEmpty(buffer)) return false;

            var parts = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0) name = parts[0];
            if (parts.Length < 2) return false;
            return double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Tokens that fail to parse stay 0 in the result rather than being dropped, so column
        /// positions are kept.
        /// </summary>
        public static double[] ParseDoubles(string buffer) {
            if (string.IsNullOrEmpty(buffer)) return null;

            // coordinates are separated by a whitespace.
            var parts = buffer.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];

            for (var i = 0; i < parts.Length; i++) {
                double value;
                if (double.TryParse(parts[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)) values[i] = value;
            }

            return values;
        }
    }
}
