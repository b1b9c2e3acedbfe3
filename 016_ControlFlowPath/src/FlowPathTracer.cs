using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using TopoLib;

namespace ControlFlowPath
{
    /// <summary>
    /// The path tracing of FlowPathEditor, apart from the editor.
    /// </summary>
    internal static class FlowPathTracer
    {
        /// <summary>
        /// Calculate the next point in the flow path. This may result in a point beyond the grid but
        /// this is allowed, so we can discover min elevation and just abort the flow path calculation.
        /// No anti alias algorithm such as Bi-linear interpolation is used (this improves performance).
        /// If the flow path does not descend in valid space, if the step size becomes smaller than
        /// 1 pixel, we will terminate flow path calculation.
        /// </summary>
        /// <param name="grid">elevation grid</param>
        /// <param name="envelope">grid envelope</param>
        /// <param name="nullValue">no data value</param>
        /// <param name="pixelSize">size of the grid (cell width, and height)</param>
        /// <param name="startXyzPoint">it's position in Easting/Northing (meter) (Z is the elevation )</param>
        /// <param name="initialDistance">easting/northing distance between start point and finish point</param>
        /// <param name="bearing">bearing (in degree)</param>
        /// <returns>computed XYZ point based on start point, distance, and bearing in easting/northing
        /// Or null if the path descends off the grid into null values</returns>
        private static Tuple<bool, XYZPoint> getNextPoint(double[,] grid, Rect envelope, double nullValue, double pixelSize, XYZPoint startXyzPoint, double initialDistance, double bearing)
        {
            // make a point that is 'initialDistance' away from the 'startXyzPoint', give a bearing
            // The distance 'initialDistance' is step size and it may be larger than cell size (pixel size)
            Point testPoint = GeoCalcs.MovePoint(new Point(startXyzPoint.X, startXyzPoint.Y), bearing, initialDistance);

            // to get the elevation value of the new test point we need to convert it to a grid point
            Point<int> tp = GridHelpers.GetGridLocation(envelope, grid, testPoint);
            // this is so the UTM coords match exact grid cell location
            testPoint = RasterMorphs.GridPoint2UTM(grid, envelope, tp.X, tp.Y);
            // use the grid to determine if the point located is above than the start point
            double newElevation = RasterMorphs.GetRasterValue(grid, envelope, nullValue, testPoint.X, testPoint.Y);

            // descending paths only: if the new elevation value is lower than start point's elevation, we found new point!
            if (newElevation != nullValue &&
                Math.Round(newElevation, 3, MidpointRounding.AwayFromZero) <= Math.Round(startXyzPoint.Z, 3, MidpointRounding.AwayFromZero) - 0.0001)
            {
                // we found a point, return tuple with flag true (this is valid point), and found XYZ point
                return Tuple.Create(true, new XYZPoint(testPoint.X, testPoint.Y, newElevation));
            }
            else
            {
                // the test location is not a new point, see if making the step size smaller will find the next point
                double newDistance = initialDistance / 2;
                // terminate when the step size is smaller than a pixel (grid cell)
                if (newDistance > pixelSize)
                {
                    // try with smaller step size (binary search)
                    return getNextPoint(grid, envelope, nullValue, pixelSize, startXyzPoint, newDistance, bearing);
                }
            }
            // aborting flow path construction
            return Tuple.Create(false, startXyzPoint);
        }

        /// <summary>
        /// Traces one steepest-descent path from seedPoint and returns it in Easting/Northing. The
        /// first point is always the seed itself, so a seed that cannot descend yields a one-point
        /// list, which Update filters out before drawing.
        /// </summary>
        internal static List<Point> CreateFlowPath(double[,] grid, Rect envelope, double nullValue, double pixelSize, Point seedPoint)
        {
            // contruct flow path starting at seedPoint: each iteration we are going to find the next point to follow
            // all points are in Easting/Northing units
            List<XYZPoint> flowPathPoints = new List<XYZPoint>();
            // The seed's Z comes from the working grid, which may be the smoothed copy, so every
            // descent comparison is made against the same surface that drives the aspect.
            XYZPoint p = new XYZPoint(seedPoint.X, seedPoint.Y, RasterMorphs.GetRasterValue(grid, envelope, nullValue, seedPoint.X, seedPoint.Y));
            flowPathPoints.Add(p);

            // find the path location that descends from current location, trace the steepest descent
            double aspectBearing = GridCalcs.Aspect(grid, envelope, nullValue, seedPoint, 5);

            // The loop ends only when getNextPoint reports failure; each accepted point is lower
            // than the previous one, which is what keeps this from running forever on a flat area.
            while (true)
            {
                // the step should be more than one cell size, but 3 is better
                var nextPoint = getNextPoint(grid, envelope, nullValue, pixelSize, p, 3 * pixelSize, aspectBearing);
                if (!nextPoint.Item1)
                {
                    break;
                }
                // Bearing is recomputed at each new point so the path follows the local slope
                // rather than the seed's initial direction.
                aspectBearing = GridCalcs.Aspect(grid, envelope, nullValue, new Point(nextPoint.Item2.X, nextPoint.Item2.Y), 5);
                p = nextPoint.Item2;
                flowPathPoints.Add(nextPoint.Item2);
            };

            return flowPathPoints.Select(pp => new Point(pp.X, pp.Y)).ToList();
        }
    }
}
