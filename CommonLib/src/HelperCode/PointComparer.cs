/*
 * Equality comparer for WPF Points that matches exact X and Y values and hashes the truncated
 * coordinates XORed together.
 */
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    public class PointComparer : IEqualityComparer<Point>
    {
        public bool Equals(Point x, Point y)
        {
            return (x.X == y.X && x.Y == y.Y);
        }

        public int GetHashCode(Point obj)
        {
            return ((int)obj.X ^ (int)obj.Y);
        }
    }
}
