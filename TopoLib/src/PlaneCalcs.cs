using System;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;
using TopoLib.MatrixMath;

namespace TopoLib
{
    /// <summary>
    /// Slopes of planes. A plane given as double[] is { dz/dNorth, dz/dEast, height at the origin } per metre (the
    /// grid coefficients with the row term negated, as callers convert them); a PlaneParameters plane is
    /// A * East + B * North + C * z = D. Bearings are compass degrees, clockwise from north.
    /// </summary>
    public static class PlaneCalcs
    {
        /// <summary>The bearing of steepest descent, from -180 to 180.</summary>
        public static double CalculateDirectionOfMaxSlopeFromPlaneCoefficients(double[] plane)
        {
            return bearing(-plane[1], -plane[0]);
        }

        /// <summary>The rise in per cent along the bearing (negative when it falls).</summary>
        public static double CalculatePercentSlopeAlongBearing(double[] plane, double bearingDegrees)
        {
            return percentAlong(plane[1], plane[0], bearingDegrees);
        }

        public static double CalculatePercentSlopeAlongBearing(PlaneParameters plane, double bearingDegrees)
        {
            return percentAlong(-plane.A / plane.C, -plane.B / plane.C, bearingDegrees);
        }

        /// <summary>The bearing of steepest ascent, from -180 to 180.</summary>
        public static double CalculateDirectionOfMaxPositiveSlope(PlaneParameters plane)
        {
            return bearing(-plane.A / plane.C, -plane.B / plane.C);
        }

        public static double CalculateMaximumPositivePercentSlope(PlaneParameters plane)
        {
            return 100 * Math.Sqrt(plane.A * plane.A + plane.B * plane.B) / Math.Abs(plane.C);
        }

        /// <summary>The plane { dz/dNorth, dz/dEast, height at (0, 0) } through three points (X east, Y north).</summary>
        /// <exception cref="SingularMatrixException">The points lie on one line.</exception>
        public static double[] CalculatePlaneCoefficientsFromThreePoints(Point p0, Point pA, Point pB, double z0, double zA, double zB)
        {
            var m = new Matrix(3, 3);
            var points = new[] { p0, pA, pB };
            for (int i = 0; i < 3; i++)
            {
                m[i, 0] = points[i].Y;
                m[i, 1] = points[i].X;
                m[i, 2] = 1;
            }
            return (double[])Matrix.Multiply(m.Invert(), (Matrix)new[] { z0, zA, zB });
        }

        private static double bearing(double east, double north)
        {
            return Math.Atan2(east, north) * 180 / Math.PI;
        }

        private static double percentAlong(double dzdEast, double dzdNorth, double bearingDegrees)
        {
            double theta = bearingDegrees * Math.PI / 180;
            return 100 * (dzdEast * Math.Sin(theta) + dzdNorth * Math.Cos(theta));
        }
    }

    /// <summary>
    /// Planes fitted to a window of a grid ([column, row], rows counted southward) around a map location.
    /// </summary>
    public static class GridCalcs
    {
        /// <summary>
        /// Least-squares plane through the non-null cells of the pixelCount-wide square centred on the location's
        /// cell: { per row, per column, height at that cell } as FitPlaneToGridCoefficients gives them. Too few cells,
        /// or cells on one line, give a flat plane at their mean height.
        /// </summary>
        public static double[] PlaneCoefficientsAtPoint(double[,] grid, Rect envelope, double nullValue, Point location, int pixelCount)
        {
            int columns = grid.GetLength(0), rows = grid.GetLength(1);
            double cellWidth = envelope.Width / columns, cellHeight = envelope.Height / rows;
            int cx = (int)Math.Round((location.X - envelope.X - cellWidth / 2) / cellWidth);
            int cy = (int)Math.Round((envelope.Y + envelope.Height - location.Y - cellHeight / 2) / cellHeight);
            int half = pixelCount / 2;
            var points = new List<(double x, double y, double z)>();
            for (int x = Math.Max(0, cx - half); x <= Math.Min(columns - 1, cx + half); x++)
                for (int y = Math.Max(0, cy - half); y <= Math.Min(rows - 1, cy + half); y++)
                    if (grid[x, y] != nullValue)
                        points.Add((x - cx, y - cy, grid[x, y]));
            try
            {
                return FitPlaneToGridCoefficients.Fit(points);
            }
            catch (SingularMatrixException)
            {
                double mean = 0;
                foreach (var p in points)
                    mean += p.z / points.Count;
                return new[] { 0, 0, points.Count > 0 ? mean : nullValue };
            }
        }

        /// <summary>The bearing of steepest descent of the plane fitted around the location.</summary>
        public static double Aspect(double[,] grid, Rect envelope, double nullValue, Point location, int pixelCount)
        {
            return CalculateAspectSlopeAndElevation(grid, envelope, nullValue, location, pixelCount).Item1;
        }

        /// <summary>The plane fitted around the location: bearing of steepest descent, its per cent slope, and the
        /// plane's height at the location's cell.</summary>
        public static Tuple<double, double, double> CalculateAspectSlopeAndElevation(double[,] grid, Rect envelope, double nullValue, Point location, int pixelCount)
        {
            var c = PlaneCoefficientsAtPoint(grid, envelope, nullValue, location, pixelCount);
            var plane = new[] { -c[0] / (envelope.Height / grid.GetLength(1)), c[1] / (envelope.Width / grid.GetLength(0)), c[2] };
            return Tuple.Create(PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(plane),
                100 * Math.Sqrt(plane[0] * plane[0] + plane[1] * plane[1]), c[2]);
        }
    }
}
