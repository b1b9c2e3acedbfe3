/*
 * Static helpers for moving between longitude/latitude and UTM: choosing a zone for a geographic
 * extent, turning a geographic extent into a cell-aligned UTM rectangle, resampling a geographic
 * grid onto a UTM grid, and estimating a geographic cell size in metres. GetLonLatUtmZone picks
 * the zone whenever the other methods are called without a positive zone. The grid methods index
 * cells as [column, row], with row 0 at the extent's minimum latitude or northing.
 */
namespace ControlGradeDesign
{
    using CommonLib.HelperCode;
    using DotSpatialHelpers;
    using MapLib;
    using System;
    using System.Collections.Generic;
    using System.Windows;

    public static class ImportUtility
    {
        /// <summary>
        /// Normalises two opposite corners, given in any order, into a rectangle before delegating.
        /// </summary>
        public static Rect GetLonLatUtmExtent(Point corner1, Point corner2, double cellSize, int utmZone = -1,
            string utmNs = "")
        {
            double x1 = Math.Min(corner1.X, corner2.X);
            double x2 = Math.Max(corner1.X, corner2.X);
            double y1 = Math.Min(corner1.Y, corner2.Y);
            double y2 = Math.Max(corner1.Y, corner2.Y);

            return GetLonLatUtmExtent(new Rect(x1, y1, x2 - x1, y2 - y1), cellSize, utmZone, utmNs);
        }

        /// <summary>
        /// All four corners are projected, because a geographic rectangle becomes a skewed shape in
        /// UTM, and their bounding box is taken.
        /// </summary>
        public static Rect GetLonLatUtmExtent(Rect lonLatExtent, double cellSize, int utmZone = -1,
            string utmNs = "")
        {
            if (utmZone <= 0)
            {
                GetLonLatUtmZone(lonLatExtent, out utmZone, out utmNs);
            }

            List<Point> coords = CoordsConvert.ConvertArrayLlToUtm(new Point[]
            {
                new Point(lonLatExtent.X, lonLatExtent.Y),
                new Point(lonLatExtent.X, lonLatExtent.Y + lonLatExtent.Height),
                new Point(lonLatExtent.X + lonLatExtent.Width, lonLatExtent.Y + lonLatExtent.Height),
                new Point(lonLatExtent.X + lonLatExtent.Width, lonLatExtent.Y)
            }, utmZone);

            double x1 = Math.Min(coords[0].X, Math.Min(coords[1].X, Math.Min(coords[2].X, coords[3].X)));
            double x2 = Math.Max(coords[0].X, Math.Max(coords[1].X, Math.Max(coords[2].X, coords[3].X)));
            double y1 = Math.Min(coords[0].Y, Math.Min(coords[1].Y, Math.Min(coords[2].Y, coords[3].Y)));
            double y2 = Math.Max(coords[0].Y, Math.Max(coords[1].Y, Math.Max(coords[2].Y, coords[3].Y)));

            // Snapping outward to multiples of cellSize keeps the data inside. Example: x from
            // 1003.4 to 1017.2 with cellSize 5 becomes 1000 to 1020.
            x1 = Math.Floor(x1 / cellSize) * cellSize;
            y1 = Math.Floor(y1 / cellSize) * cellSize;
            x2 = Math.Ceiling(x2 / cellSize) * cellSize;
            y2 = Math.Ceiling(y2 / cellSize) * cellSize;

            double width = x2 - x1;
            double height = y2 - y1;

            return new Rect(x1, y1, width, height);
        }

        public static int GetLonLatUtmZone(Point corner1, Point corner2, out int utmZone, out string utmNs)
        {
            double x1 = Math.Min(corner1.X, corner2.X);
            double x2 = Math.Max(corner1.X, corner2.X);
            double y1 = Math.Min(corner1.Y, corner2.Y);
            double y2 = Math.Max(corner1.Y, corner2.Y);

            var extent = new Rect(x1, y1, x2 - x1, y2 - y1);

            return GetLonLatUtmZone(extent, out utmZone, out utmNs);
        }

        /// <summary>
        /// Counts the zones between the extent's south-west and north-east corners and doubles the
        /// count when those corners fall in different hemispheres; the zone reported is the one at
        /// the extent's centre. Example: corners in zones 17 and 18 in the same hemisphere give a
        /// span of 2.
        /// </summary>
        public static int GetLonLatUtmZone(Rect extent, out int utmZone, out string utmNs)
        {
            double lon1 = extent.X;
            double lat1 = extent.Y;
            double lon2 = extent.X + extent.Width;
            double lat2 = extent.Y + extent.Height;

            int utmZoneMin = CoordsConvert.GetUtmZone(lat1, lon1);
            string utmNsMin = CoordsConvert.GetUtmNS(lat1, lon1);

            int utmZoneMax = CoordsConvert.GetUtmZone(lat2, lon2);
            string utmNsMax = CoordsConvert.GetUtmNS(lat2, lon2);

            int utmZones = Math.Abs(utmZoneMax - utmZoneMin) + 1;
            if (utmNsMin != utmNsMax)
            {
                utmZones *= 2;
            }

            utmZone = CoordsConvert.GetUtmZone((lat1 + lat2) / 2, (lon1 + lon2) / 2);
            utmNs = CoordsConvert.GetUtmNS((lat1 + lat2) / 2, (lon1 + lon2) / 2);
            return utmZones;
        }

        /// <summary>
        /// Builds a UTM grid covering the converted extent and fills each cell with the geographic
        /// cell under its centre (nearest neighbour); cells whose centre falls outside the source
        /// grid or on a nullValue cell keep nullValue.
        /// </summary>
        public static double[,] ProjectLonLatGridToUtm(double[,] grid, double nullValue, Rect lonLatExtent,
            out Rect utmExtent, double cellSize, int utmZone = -1, string utmNs = "")
        {
            int columns = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            // Source cell sizes in degrees are the extent divided by the grid's dimensions.
            double lonCellSize = lonLatExtent.Width / columns;
            double latCellSize = lonLatExtent.Height / rows;

            if (utmZone <= 0)
            {
                GetLonLatUtmZone(lonLatExtent, out utmZone, out utmNs);
            }

            utmExtent = GetLonLatUtmExtent(lonLatExtent, cellSize, utmZone, utmNs);
            double width = utmExtent.Width;
            double height = utmExtent.Height;

            // The extent is already a multiple of cellSize, so rounding only removes
            // floating-point error from the division.
            int columns2 = (int) Math.Round(width / cellSize);
            int rows2 = (int) Math.Round(height / cellSize);

            var grid2 = GridHelpers.InitializeGridWithValue(columns2, rows2, nullValue);

            double longitude = 0.0;
            double latitude = 0.0;
            string utmZoneNs = utmZone + utmNs;

            // Sampling starts at the centre of the lower-left cell, so output row 0 is the
            // southern edge.
            double x1 = utmExtent.X + cellSize / 2;
            double y = utmExtent.Y + cellSize / 2;

            int colWgs, rowWgs;

            for (int rowL2 = 0; rowL2 < rows2; rowL2++)
            {
                double x = x1;

                for (int colL2 = 0; colL2 < columns2; colL2++)
                {
                    // Each cell centre is converted back to latitude/longitude, with northing
                    // passed before easting, to find the source cell.
                    CoordsConvert.IUTM2LatLon(y, x, utmZoneNs, ref latitude, ref longitude);

                    colWgs = (int) Math.Floor((longitude - lonLatExtent.X) / lonCellSize);
                    rowWgs = (int) Math.Floor((latitude - lonLatExtent.Y) / latCellSize);

                    if (colWgs >= 0 && colWgs < columns && rowWgs >= 0 && rowWgs < rows)
                    {
                        double value = grid[colWgs, rowWgs];
                        if (value != nullValue)
                        {
                            grid2[colL2, rowL2] = value;
                        }
                    }

                    x += cellSize;
                }

                y += cellSize;
            }

            return grid2;
        }

        /// <summary>
        /// Converts two points one cell apart, placed diagonally across the extent's centre, and
        /// averages the resulting easting and northing differences.
        /// </summary>
        public static double GetAverageLonLatGridCellSizeinMeters(double[,] grid, Rect lonLatExtent, int utmZone = -1,
            string utmNs = "")
        {
            if (utmZone <= 0)
            {
                GetLonLatUtmZone(lonLatExtent, out utmZone, out utmNs);
            }

            int columns = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            double lonCellSize = lonLatExtent.Width / columns;
            double latCellSize = lonLatExtent.Height / rows;

            Point top = CoordsConvert.ConvertLlToUtm(
                new Point(lonLatExtent.X + lonLatExtent.Width / 2 - (lonCellSize / 2),
                    lonLatExtent.Y + lonLatExtent.Height / 2 - (latCellSize / 2)), utmZone, "");
            Point bottom = CoordsConvert.ConvertLlToUtm(
                new Point(lonLatExtent.X + lonLatExtent.Width / 2 + (lonCellSize / 2),
                    lonLatExtent.Y + lonLatExtent.Height / 2 + (latCellSize / 2)), utmZone, "");

            double width = bottom.X - top.X;
            double height = bottom.Y - top.Y;

            return (width + height) / 2;
        }

        /// <summary>
        /// Tests a single point against the geographic ranges, bounds included.
        /// </summary>
        public static bool IsLatLon(Point point)
        {
            return point.X >= -180 && point.X <= 180 && point.Y >= -90 && point.Y <= 90;
        }
    }
}
