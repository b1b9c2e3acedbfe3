/*
 * Flattens a list of WPF points into one array of alternating X and Y values, the layout
 * Extent.Include reads in pairs.
 */
using System.Collections.Generic;
using System.Windows;
using GeoImageLib.CoordinateTransform;

namespace GeoImageLib.DataSources
{
    public class DataSourceHelpers
    {
        public static double[] PointListToSerialArray(IList<Point> points)
        {
            // Two slots per point, so (1,2),(3,4) becomes [1,2,3,4] and an empty list gives an
            // empty array.
            var shape = new double[points.Count * 2];
            var idx = 0;
            foreach (var point in points)
            {
                shape[idx] = point.X;
                idx++;
                shape[idx] = point.Y;
                idx++;
            }
            return shape;
        }
    }
}
