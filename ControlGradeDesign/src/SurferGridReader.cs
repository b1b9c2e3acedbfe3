/*
 * Reads Surfer 6 grids, in either the DSAA text form or the DSBB binary form, into a RasterStore
 * and turns it into one elevation layer. Read picks the parser from the first four bytes. Both
 * parsers set Rows, Columns, the cell size and XY0 from the header, then fill a [column,row] grid
 * with the file's first row placed at the last row index. GetElevations reprojects extents within
 * longitude/latitude ranges to UTM and then resamples to an acceptable, aligned cell size.
 * GetUtmZone reads only the header and caches the zone in the inherited fields. Extent is cached
 * on first read, and the binary parser overwrites that cache after resampling.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonLib.Models;
using MapLib;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ControlGradeDesign {
    public class SurferGridReader : ElevationsReader {
        /// <summary>
        /// In text files, values at or above this are treated as blanks and leave the cell at the
        /// store's null value.
        /// </summary>
        public const double NULL_VALUE = 1e+38;
        private double[,] _grid;
        private Rect _extent = Rect.Empty;
        private RasterStore _rasterStore;
        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        public double ZMin { get; private set; }
        public double ZMax { get; private set; }
        public Point XY0 { get; private set; }
        public Rect Extent { 
            get {
                if (_extent.IsEmpty) {
                    // XY0 is the first grid node, so the extent reaches half a cell beyond the
                    // nodes on every side.
                    _extent = new Rect(XY0.X - CellWidth / 2, XY0.Y - CellHeight / 2, CellWidth * Columns, CellHeight * Rows);
                }
                return _extent;
            }
        }

        /// <summary>
        /// Checks only that the edges lie within ±180 and ±90, so any extent inside those bounds
        /// counts as geographic.
        /// </summary>
        private bool IsLonLat {
            get {
                var left = Extent.X;
                var bottom = Extent.Y;
                var right = left + Extent.Width;
                var top = bottom + Extent.Height;
                return (left >= -180 && left <= 180 && right >= -180 && right <= 180 && 
                        bottom >= -90 && bottom <= 90 && top >= -90 && top <= 90);
            }
        }

        public static char[] SEPARATOR = new char[] { ' ' };

        /// <summary>
        /// Reads the grid, reprojects it to UTM if it is geographic, and resamples when needed.
        /// Returns a single elevation layer, or null when the text parser's header checks fail.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            _rasterStore = Read(path);
            if (_rasterStore == null) return null; //read failed
            // if not utm reproject to utm
            RasterStore rasterStore;
            if (IsLonLat) {
                // REPROJECT TO UTM
                progressCallback?.Report(this, 90, "Reprojecting " + Path.GetFileName(path));
                // choose the grid cell size closest to the native LL size so we do not exceed memory when upscaling near poles or down
                var cellSize = GridHelpers.GetNearestAcceptableGridCellSize(ImportUtility.GetAverageLonLatGridCellSizeinMeters(_rasterStore.GetGrid(), _rasterStore.Envelope, utmZone, utmNs), true);
                // Convert to UTM
                double[,] utmGrid;
                Rect utmEnvelope;
                // Maps the reprojection's 0–100 progress onto 90–95 with integer maths. Inner 50
                // would map to 92, but an update is forwarded only when the inner percentage
                // exceeds the last one forwarded, which starts at 90. So only inner values 91–100
                // are passed on, mapped to 94–95.
                var oldProgress = 90;
                LlGrid2UtmGrid.ReprojectLlToUtm(_rasterStore.GetGrid(), _rasterStore.Envelope, _rasterStore.NullValue, out utmGrid, out utmEnvelope,
                    cellSize, utmZone, utmNs, (o, e) => {
                        var pg = 90 + 5 * e.ProgressPercentage / 100;
                        if (e.ProgressPercentage > oldProgress) {
                            progressCallback?.Invoke(o, new ProgressChangedEventArgs(pg, e.UserState));
                            oldProgress = e.ProgressPercentage;
                        }
                    });
                _rasterStore.SetGrid(utmGrid);
                _rasterStore.UTMZone = utmZone;
                _rasterStore.UTMNS = utmNs;
                _rasterStore.Envelope = utmEnvelope;
            } else {
                _rasterStore.UTMZone = utmZone;
                _rasterStore.UTMNS = utmNs;
            }

            // resample to a reasonable size
            rasterStore = _rasterStore;
            var nearestGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(_rasterStore.CellWidth, true);
            // Resamples unless the cell width is already an acceptable size and the envelope
            // origin is a multiple of it. A binary file may already have been resampled inside
            // Read.
            if ((_rasterStore.CellWidth != nearestGridCellSize || (!GridHelpers.NumberIsAMultipleOfGridCellSize(_rasterStore.Envelope.X, nearestGridCellSize) ||
                 !GridHelpers.NumberIsAMultipleOfGridCellSize(_rasterStore.Envelope.Y, nearestGridCellSize)))) {
                progressCallback?.Report(this, 95, "Resampling " + Path.GetFileName(path));
                rasterStore = RasterMorphs.ResampleRasterStore(_rasterStore, nearestGridCellSize);
            }

            var layerVariables = new ElevationLayerVariables(rasterStore) {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS" //Surfer 6 spec does not have units
            };

            return new List<LayerVariables> { layerVariables };
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            return null;
        }

        /// <summary>
        /// Returns the cached span once detection has run. For projected extents, it returns the
        /// stored values unchanged.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null) {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected) return _utmZonesSpan;
            Read(filename, false);
            if (IsLonLat) {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }
            return _utmZonesSpan;
        }

        /// <summary>
        /// The first four bytes select the parser; the tag comparison ignores case. Any other tag
        /// throws.
        /// </summary>
        public RasterStore Read(string filename, bool readElevations = true) {
            var header = FileIoHelpers.ReadByteArrayFromDisk(filename, 0, 4);
            var txtBytes = Encoding.ASCII.GetString(header);
            if (txtBytes.ToUpperInvariant() == "DSAA") {
                return readSurfer6TextFile(filename, readElevations);
            }
            if (txtBytes.ToUpperInvariant() == "DSBB") {
                return readSurfer6BinaryFile(filename, readElevations);
            }
            throw new ExceptionTelemetryIgnored("This file does not appear to be a valid Surfer 6 Grid file?");
        }

        /// <summary>
        /// The header is four lines: the tag, then "columns rows", "xMin xMax", "yMin yMax" and
        /// "zMin zMax". A line with fewer than two numbers makes the method return null.
        /// </summary>
        private RasterStore readSurfer6TextFile(string filename, bool readElevations = true) {
            var rs = new RasterStore();
            using (var reader = new StreamReader(filename, Encoding.ASCII)) {
                // for reference https://surferhelp.goldensoftware.com/topics/file_formats_dsaa.htm
                var expects = reader.ReadLine().ToUpperInvariant();
                if (expects != "DSAA") throw new Exception("Are you sure this is a Surfer Grid? We expect the first line to be 'DSAA'");
                var intLine = ParseInts(reader.ReadLine());
                if (intLine == null || intLine.Length < 2) return null;

                var xLine = ParseDoubles(reader.ReadLine());
                if (xLine == null || xLine.Length < 2) return null;
                var yLine = ParseDoubles(reader.ReadLine());
                if (yLine == null || yLine.Length < 2) return null;
                var zLine = ParseDoubles(reader.ReadLine());
                if (zLine == null || zLine.Length < 2) return null;
                Columns = intLine[0];
                Rows = intLine[1];
                var xMin = xLine[0];
                var yMin = yLine[0];
                var xMax = xLine[1];
                var yMax = yLine[1];
                XY0 = new Point(xMin, yMin);
                // Surfer coordinates mark node centres, so the span is divided by one less than
                // the count. For example, xMin 0, xMax 100 and 11 columns give CellWidth 10 and an
                // extent from -5 to 105.
                if (Columns > 0) CellWidth = (xMax - xMin) / (Columns - 1);
                if (Rows > 0) CellHeight = (yMax - yMin) / (Rows - 1);
                ZMin = zLine[0];
                ZMax = zLine[1];

                // initialize the raster
                rs.Envelope = this.Extent;

                if (readElevations) {
                    // build the ascii grid from the grd string
                    if (Columns < 0 || Rows < 0 || (long)Columns * Rows > reader.BaseStream.Length) {
                        throw new ExceptionTelemetryIgnored("The grid dimensions in this Surfer 6 Grid file do not match the file size.");
                    }
                    _grid = GridHelpers.InitializeGridWithValue(Columns, Rows, rs.NullValue);
                    var row = 0;
                    var col = 0;
                    string buffer;
                    // Values flow across lines. The column counter wraps at Columns and the row
                    // counter advances, whatever the line breaks are.
                    while ((buffer = reader.ReadLine()) != null) {
                        var values = ParseDoubles(buffer);
                        if (values == null || values.Length == 0) continue;
                        for (var i = 0; i < values.Length; i++) {
                            var z = values[i];
                            // The first row in the file is stored at the last row index, and each
                            // following row one index lower.
                            if (z < NULL_VALUE) _grid[col, Rows - row - 1] = z;
                            col++;
                            // save the row
                            if (col >= Columns) {
                                col = 0;
                                // The break leaves only the loop over this line's values.
                                row++;
                                // done?
                                if (row >= Rows) break;
                            }
                        }
                    }

                    rs.SetGrid(_grid);
                }

                reader.Close();

            }
            return rs;
        }

        /// <summary>
        /// The header is the 4-byte tag, two Int16 counts and six doubles, 56 bytes in all. These
        /// are followed by Rows×Columns 4-byte floats in row order, read with the machine's byte
        /// order.
        /// </summary>
        private RasterStore readSurfer6BinaryFile(string filename, bool readElevations = true) {
            var rs = new RasterStore();
            // for reference https://surferhelp.goldensoftware.com/topics/file_formats_dsbb.htm
            var buffer = FileIoHelpers.ReadFileBytes(filename);
            int byteOffsetShort = 4;
            const int byteOffsetDouble = 8;
            // columns is a 2 byte char
            Columns = BitConverter.ToInt16(buffer, byteOffsetShort);
            byteOffsetShort += 2;
            // rows is a 2 byte char - 
            Rows = BitConverter.ToInt16(buffer, byteOffsetShort);
            byteOffsetShort += 2;
            var xMin = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            var xMax = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            var yMin = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            var yMax = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            ZMin = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            ZMax = BitConverter.ToDouble(buffer, byteOffsetShort);
            byteOffsetShort += byteOffsetDouble;
            XY0 = new Point(xMin, yMin);
            if (Columns > 0) CellWidth = (xMax - xMin) / (Columns - 1);
            if (Rows > 0) CellHeight = (yMax - yMin) / (Rows - 1);

            // initialize the raster
            rs.Envelope = this.Extent;

            // read binary data after header  
            if (Columns < 0 || Rows < 0 || (long)Rows * Columns * 4 > buffer.Length - byteOffsetShort) {
                throw new ExceptionTelemetryIgnored("The grid dimensions in this Surfer 6 Grid file do not match the file size.");
            }
            _grid = GridHelpers.InitializeGridWithValue(Columns, Rows, rs.NullValue);
            float z;
            int r, c;
            for (r = 0; r < Rows; r++) {
                for (c = 0; c < Columns; c++) {
                    //errors = 1,701,409,999,999,999,000,000,000,000,000,000,000 decimal = AA2A 2674 F622 EA30 1898 CB7E 53ED DEC4 hex
                    z = BitConverter.ToSingle(buffer, byteOffsetShort + r*Columns*4 + c*4);
                    // A value whose invariant-culture text matches this string is skipped, leaving
                    // the store's null value.
                    if (z.ToString(CultureInfo.InvariantCulture) == "1.70141E+38") {
                        continue;
                    }
                    _grid[c, Rows - r - 1] = z;
                }
            }

            // test if grid needs resampling (must have same cell dimensions in both directions)
            var nearestGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(((CellWidth + CellHeight) / 2), true);
            if (CellWidth != nearestGridCellSize || CellHeight != nearestGridCellSize) { // do not resample if the resolution is already acceptable
                (double[,] newGrid, Rect newEnvelope) resampled = (null, Rect.Empty);
                GridHelpers.ResampleGrid(_grid, Extent, rs.NullValue, nearestGridCellSize, out resampled.newGrid, out resampled.newEnvelope);

                CellWidth = nearestGridCellSize;
                CellHeight = nearestGridCellSize;
                // Rows, Columns, XY0 and the cached extent are reset from the resampled envelope,
                // so later Extent reads describe the resampled grid.
                Columns = Convert.ToInt32(resampled.newEnvelope.Width / CellWidth);
                Rows = Convert.ToInt32(resampled.newEnvelope.Height / CellHeight);
                XY0 = new Point(resampled.newEnvelope.X, resampled.newEnvelope.Y);
                _extent = resampled.newEnvelope;
                rs.Envelope = resampled.newEnvelope;
                rs.SetGrid(resampled.newGrid);
            } else {
                rs.SetGrid(_grid);
            }
            
            return rs;
        }

        /// <summary>
        /// Trims the line and splits it on spaces and tabs. Tokens that fail to parse stay 0, so
        /// positions are kept.
        /// </summary>
        public static int[] ParseInts(string buffer) {
            if (string.IsNullOrEmpty(buffer)) return null;

            // coordinates are separated by a whitespace.
            var parts = buffer.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new int[parts.Length];

            for (int i = 0; i < parts.Length; i++) {
                int value;
                if (int.TryParse(parts[i], out value)) values[i] = value;
            }

            return values;
        }
        /// <summary>
        /// Like ParseInts, but uses the invariant culture with exponents allowed and no thousands
        /// separators.
        /// </summary>
        public static double[] ParseDoubles(string buffer) {
            if (string.IsNullOrEmpty(buffer)) return null;

            // coordinates are separated by a whitespace.
            var parts = buffer.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];

            for (var i = 0; i < parts.Length; i++) {
                double value;
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) values[i] = value;
            }

            return values;
        }
    }
}
