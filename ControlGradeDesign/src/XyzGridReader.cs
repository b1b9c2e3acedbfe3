/*
 * Reads a plain-text grid of x y z lines, infers a square cell size from the spacing between
 * consecutive lines, checks that both ranges are whole multiples of it, and writes the samples
 * into a raster layer. Read caches the samples and sets the grid geometry that Extent and IsLonLat
 * use; GetElevations and GetUtmZone both read lazily through the samples field. GetElevations
 * normalises the raster's footprint when its envelope is not acceptable for its cell width, then
 * resamples cells under 0.5. The XYZ struct holds one sample and is also used by the DXF reader.
 */
namespace ControlGradeDesign
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using ControlLayerManagement.Models;
    using MapLib;
    using System;
    using System.Windows;
    using DotSpatial.Projections;

    /// <summary>
    /// A plain triple holding one sample's two coordinates and its elevation.
    /// </summary>
    public struct XYZ
    {
        public double X;
        public double Y;
        public double Z;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class XyzGridReader : ElevationsReader
    {
        #region Public Constants
        public const double NULL_VALUE = 1.0E+38;

        public static char[] SEPARATOR = new char[] {',', ' ', '\t', ';'};
        #endregion

        #region Private Fields

        private Rect _extent = Rect.Empty;

        #endregion

        #region Private Fields

        /// <summary>
        /// Samples from the last Read with no-data Z removed; null until the file is read.
        /// </summary>
        private List<XYZ> _samples;

        #endregion

        #region Public Properties

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }
        public Point XY0 { get; private set; }

        public Rect Extent
        {
            get
            {
                // Some file extents may be degenerate (e.g. due to insufficient data points).
                if (_extent.IsEmpty)
                {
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

        /// <summary>
        /// Writes the samples into a raster at the cell size Read inferred; the utmZone and utmNs
        /// arguments are stored on the raster as given.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path
                                                         , int utmZone = -1
                                                         , string utmNs = null
                                                         , ProgressChangedEventHandler progressCallback = null
                                                         , double pixelSize = 2.0)
        {
            if (_samples == null)
            {
                _samples = Read(path);
            }

            // Save time and do nothing on empty files.
            if (_samples == null)
            {
                return null;
            }

            // This check tests the extent of the data that has been read.
            if (IsLonLat)
            {
                throw new System.IO.InvalidDataException("It seems this data is in Lat/Lon? It must be in UTM. Tell your dealer you need it to be in LL and we will fix...");
            }

            RasterStore rasterStore = new RasterStore();
            // The envelope equals Extent, so the grid indices computed below line up with it.
            rasterStore.Envelope = Extent;

            double[,] grid = GridHelpers.InitializeGridWithValue(Columns, Rows, rasterStore.NullValue);

            double minX1 = XY0.X - CellWidth / 2;
            double minY1 = XY0.Y - CellHeight / 2;

            double x, y, z;
            int col, row;

            for (int n = 0; n < _samples.Count; n++)
            {
                x = _samples[n].X;
                y = _samples[n].Y;
                z = _samples[n].Z;

                // There is no clamping here; Read's spacing checks keep the largest offset at a
                // whole number of cells plus half a cell, so the floor stays within Columns and
                // Rows. Rows are flipped so that row 0 is the northern edge.
                col = (int) Math.Floor((x - minX1) / CellWidth);
                row = Rows - 1 - (int) Math.Floor((y - minY1) / CellHeight);

                if (z < NULL_VALUE)
                {
                    grid[col, row] = z;
                }
            }

            rasterStore.SetGrid(grid);
            if (!IsLonLat)
            {
                rasterStore.UTMZone = utmZone;
                rasterStore.UTMNS = utmNs;
            }

            RasterStore effectiveRaster = rasterStore;
            // A footprint that RasterMorphs rejects for this cell width is rebuilt at the nearest
            // acceptable cell size before the 0.5 resampling check.
            if (!RasterMorphs.EnvelopeIsAcceptable(rasterStore.Envelope, rasterStore.CellWidth))
            {
                double nearestGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(rasterStore.CellWidth, true);
                effectiveRaster = RasterMorphs.NormalizeFootprint(rasterStore, nearestGridCellSize);
            }

            if (effectiveRaster.CellWidth < 0.5 || effectiveRaster.CellHeight < 0.5)
            {
                effectiveRaster = RasterMorphs.ResampleRasterStore(effectiveRaster, 0.5);
            }
            
            var layer = new ElevationLayerVariables(effectiveRaster)
            {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };

            return new List<LayerVariables> {layer};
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

            if (_utmDetected)
            {
                return _utmZonesSpan;
            }

            if (_samples == null)
            {
                _samples = Read(filename);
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
        /// Parses the file line by line and keeps only lines whose first three tokens all parse.
        /// The cell size is the smallest Chebyshev step between consecutive parsed lines, and lines
        /// with no-data Z still count for the bounds and the step.
        /// </summary>
        public List<XYZ> Read(string filename)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;

            double minY = double.MaxValue;
            double maxY = double.MinValue;
            
            double cellSize = double.MaxValue;
            
            double x, y, z;
            double x0 = 0, y0 = 0;

            List<XYZ> samples = new List<XYZ>(4096);
            double[] values = new double[3];
            bool isFirstLine = true;

            // The file is decoded as ASCII and numbers are read with the invariant culture, so a
            // comma always acts as a separator, never as a decimal point.
            using (StreamReader sr = new StreamReader(filename, System.Text.Encoding.ASCII))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (ParseDoubles(line, values) == 3)
                    {
                        x = values[0];
                        y = values[1];
                        z = values[2];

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

                            // Example: consecutive lines at (10, 20) and (12, 21) give a step of
                            // max(2, 1) = 2.
                            double delta = Math.Max(Math.Abs(x - x0), Math.Abs(y - y0));

                            if (delta < cellSize)
                            {
                                cellSize = delta;
                            }
                        }

                        x0 = x;
                        y0 = y;

                        if (z < NULL_VALUE)
                        {
                            samples.Add(new XYZ(x, y, z));
                        }
                    }
                }
                sr.Close();
            }

            XY0 = new Point(minX, minY);
            CellWidth = cellSize;
            CellHeight = cellSize;

            // Rejects a file whose X range is not a whole number of cells within 1e-3 of a cell.
            // Example: a range of 10 with cell size 3 gives 3.333, which is off by 0.333, so it
            // throws.
            if (Math.Abs((maxX - minX) / CellWidth - Math.Round((maxX - minX) / CellWidth)) > 1e-3)
            {
                throw new InvalidDataException("The data in this file does not have even X spacing. You cannot export it as an xyz grid.");
            }

            if (Math.Abs((maxY - minY) / CellHeight - Math.Round((maxY - minY) / CellHeight)) > 1e-3)
            {
                throw new InvalidDataException("The data in this file does not have even Y spacing. You cannot export it as an xyz grid.");
            }

            // The checks above bound the fractional part, so rounding only removes floating-point
            // error. Example: X from 0 to 10 with cell size 2 gives 6 columns.
            Columns = (int) Math.Round((maxX - minX) / CellWidth) + 1;
            Rows = (int) Math.Round((maxY - minY) / CellHeight) + 1;

            return samples;
        }

        /// <summary>
        /// Parses with the invariant culture and returns -1 at the first token that fails, so Read
        /// skips that line; on success it returns the number of tokens considered, which is at most
        /// values.Length.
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
                if (double.TryParse(tokens[n], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    values[n] = value;
                }
                else
                {
                    return -1;
                }
            }

            return count;
        }

        #endregion
    }
}
