/*
 * Builds a longitude/latitude grid from a UTM raster by sampling backwards from each output cell.
 * It first takes lat/lon bounds from the four envelope corners, then sizes an empty grid from an
 * estimated cell size in degrees. For each grid cell centre it converts back to UTM and reads the
 * UTM grid, either through the quad interpolation helper or from the nearest cell. Each output
 * cell holds a sampled value or the raster's null value, and the extents stay available through
 * the Min/Max properties.
 */
using System;
using CommonLib.HelperCode;
using System.Windows;
using TwoDTree.Double;


namespace MapLib
{
    public class UtmGrid2LlGridNew
    {
        /// <summary>
        /// The extents come from the last CreateGrid call. Before any call _extents is null, so
        /// reading these throws NullReferenceException.
        /// </summary>
        public double MinLon => _extents.Item1.X;
        public double MinLat => _extents.Item1.Y;
        public double MaxLon => _extents.Item2.X;
        public double MaxLat => _extents.Item2.Y;
        public double[,] LlGrid;

        private readonly CoordsConvert _cCon = new CoordsConvert();

        private Tuple<Point, Point> _extents;

        public void CreateGrid<T>(T rasterStore, bool accurate) where T : RasterStore, new()
        {
            // The zone number and the UTMNS value are joined into one string. fillLlGridAccurate
            // strips the last character to recover the number, so UTMNS must render as a single
            // character.
            string utmZone = rasterStore.UTMZone.ToString() + rasterStore.UTMNS;
            Rect envelope = rasterStore.Envelope;
            double cellSize = rasterStore.CellWidth;
            double nullValue = rasterStore.NullValue;
            double[,] utmGrid = rasterStore.GetGrid();
            CreateGrid(utmGrid, nullValue, cellSize, envelope, utmZone, accurate);
        }

        public void CreateGrid(double[,] utmGrid, double nullValue, double cellSize, Rect envelope, string utmZone, bool accurate, InterpolationMethods interpolationMethod = InterpolationMethods.BilinearQuadrilateral)
        {

            // Order matters: the extents size the blank grid, and both the extents and the grid
            // are then passed to the fill step.
            _extents = findLlExtents(envelope, utmZone);

            double[,] emptyLlGrid = createBlankLlGrid(envelope, utmZone, cellSize, _extents, accurate);


            LlGrid = fillLlGridAccurate(utmGrid, nullValue, envelope, utmZone, emptyLlGrid, _extents, interpolationMethod);
        }

        /// <summary>
        /// Only the four envelope corners are converted, and their lat/lon min and max form the
        /// bounding box.
        /// </summary>
        private Tuple<Point, Point> findLlExtents(Rect envelope,
            string zone)
        {
            ConvertExtents ce;
            ce.zone = zone;
            ce.minLon = double.PositiveInfinity;
            ce.minLat = double.PositiveInfinity;
            ce.maxLon = double.NegativeInfinity;
            ce.maxLat = double.NegativeInfinity;
            ce.lat = 0;
            ce.lon = 0;
            double west = envelope.X;
            double east = envelope.X + envelope.Width;
            double north = envelope.Y + envelope.Height;
            double south = envelope.Y;
            includeCorner(north, west, ref ce);
            includeCorner(north, east, ref ce);
            includeCorner(south, west, ref ce);
            includeCorner(south, east, ref ce);
            

            return Tuple.Create(new Point(ce.minLon, ce.minLat), new Point(ce.maxLon, ce.maxLat));
        }

        private struct ConvertExtents
        {
            public string zone;
            public double lat, lon;
            public double minLat, maxLat, minLon, maxLon;
        }


        /// <summary>
        /// The struct is passed by ref, so both the converted coordinates written into lat/lon and
        /// the widened bounds persist in the caller's copy.
        /// </summary>
        private static void includeCorner(double northing, double easting, ref ConvertExtents ce)
        {
            CoordsConvert.IUTM2LatLon(northing, easting, ce.zone, ref ce.lat, ref ce.lon);
            if (ce.lat < ce.minLat) ce.minLat = ce.lat;
            if (ce.lat > ce.maxLat) ce.maxLat = ce.lat;
            if (ce.lon < ce.minLon) ce.minLon = ce.lon;
            if (ce.lon > ce.maxLon) ce.maxLon = ce.lon;
        }




        private double[,] createBlankLlGrid(Rect envelope, string utmZone, double cellSize, Tuple<Point, Point> extents, bool accurate)
        {
            double approxLlCellSize = approximateLlCellSize(envelope, utmZone, cellSize, accurate);

            // Adding one to the rounded span ratio keeps both ends of the extent covered. A span
            // of 0.01 at 0.0004 gives 26.
            int i = 1 + Convert.ToInt32(Math.Round((extents.Item2.X - extents.Item1.X) / approxLlCellSize, 0));
            int j = 1 + Convert.ToInt32(Math.Round((extents.Item2.Y - extents.Item1.Y) / approxLlCellSize, 0));

            return new double[i, j];
        }

        private double approximateLlCellSize(Rect envelope,
            string utmZone, double cellSize, bool accurate)
        {
            // The estimate is taken at the envelope centre. The accurate mode averages the lat and
            // lon offsets, while the quick mode enlarges the lon offset by 1.5, giving a coarser
            // grid.
            double x = envelope.X + envelope.Width / 2;
            double y = envelope.Y + envelope.Height / 2;

            double deltax = x + cellSize;
            double deltay = y + cellSize;

            double aLon = x;
            double aLat = y;
            double bLon = deltax;
            double bLat = deltay;
            CoordsConvert.IUTM2LatLon(y, x, utmZone, ref aLat, ref aLon);
            CoordsConvert.IUTM2LatLon(deltay, deltax, utmZone, ref bLat, ref bLon);

            if (accurate)
            {
                return (Math.Abs(bLat - aLat) + Math.Abs(bLon - aLon)) / 2;
            }

            return 1.5 * Math.Abs(bLon - aLon);
        }


        private double[,] fillLlGridAccurate(
            double[,] utmGrid,
            double nullValue,
            Rect envelope,
            string utmZone,
            double[,] emptyGrid,
            Tuple<Point, Point> extents,
            InterpolationMethods interpolation = InterpolationMethods.BilinearQuadrilateral)
        {
            double lon, X = 0, Y = 0;
            // The trailing hemisphere letter is dropped before parsing, so "33N" gives 33.
            _cCon.UTMZone = Convert.ToInt32(utmZone.Substring(0, utmZone.Length - 1));
            double value;
            double top = envelope.Y + envelope.Height;

            int utmRows = utmGrid.GetLength(1); // rows at utm scale... height
            int utmCols = utmGrid.GetLength(0); // cols at utm scale... width
            int llRows = emptyGrid.GetLength(1); // rows at ll scale
            int llCols = emptyGrid.GetLength(0); // cols at ll scale
            // The steps divide the span by the cell count, so they can differ slightly from the
            // estimated size. Sampling uses cell centres: a lat span from 10 to 11 with 4 rows
            // gives steps of 0.25, and row 0 is sampled at 10.875.
            double ydelta = (extents.Item2.Y - extents.Item1.Y) / llRows;
            double xdelta = (extents.Item2.X - extents.Item1.X) / llCols;
            for (int j = 0; j < llRows; j++)
            {
                double lat = extents.Item2.Y - (j * ydelta) - (ydelta / 2);
                for (int i = 0; i < llCols; i++)
                {
                    lon = extents.Item1.X + (i * xdelta) + (xdelta / 2);
                    CoordsConvert.ConvertLlToUtm(lat, lon, out X, out Y, -1);

                    if (interpolation == InterpolationMethods.BilinearQuadrilateral)
                    {
                        value = RasterMorphs.GetRasterValueClosestQuad(utmGrid, envelope, nullValue, X, Y, 
                            false);
                    }
                    else
                    {
                        double x = X - envelope.X;
                        double y = Y - envelope.Y;
                        // UTM points outside the envelope get the null value rather than an edge
                        // cell.
                        if (x < 0 || x > envelope.Width ||
                            y < 0 || y > envelope.Height)
                        {
                            value = nullValue;
                        }
                        else
                        {
                            // The column comes from the fraction across the envelope, and the row
                            // from the distance below the top edge. A point on the far edge gives
                            // utmCols, for example 500 of 500 across 100 columns gives 100, which
                            // is clamped to 99.
                            int col = (int)(utmCols * x / envelope.Width);
                            col = col < utmCols ? col : utmCols - 1;
                            int row = (int)(utmRows * (top - Y) / envelope.Height);
                            row = row < utmRows ? row : utmRows - 1;
                            value = utmGrid[col, row];
                        }
                    }
                    emptyGrid[i, j] = value;
                }
            }          
            return emptyGrid;
        }
    }
}
