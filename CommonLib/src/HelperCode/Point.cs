using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// An X/Y pair of any numeric type; Point&lt;int&gt; is the column/row index of a grid cell.
    /// A class, so it can be null; equality compares the values.
    /// </summary>
    public class Point<T> : IEquatable<Point<T>>
    {
        public T X { get; set; }
        public T Y { get; set; }

        public Point()
        {
        }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Each coordinate is converted to T; for an integer T this rounds to the nearest value.
        /// </summary>
        public Point(Point point)
        {
            X = (T)Convert.ChangeType(point.X, typeof(T), CultureInfo.InvariantCulture);
            Y = (T)Convert.ChangeType(point.Y, typeof(T), CultureInfo.InvariantCulture);
        }

        public Point ToPoint()
        {
            return new Point(Convert.ToDouble(X, CultureInfo.InvariantCulture), Convert.ToDouble(Y, CultureInfo.InvariantCulture));
        }

        public bool Equals(Point<T> other)
        {
            return !(other is null) && EqualityComparer<T>.Default.Equals(X, other.X) && EqualityComparer<T>.Default.Equals(Y, other.Y);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Point<T>);
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<T>.Default.GetHashCode(X) * 397) ^ EqualityComparer<T>.Default.GetHashCode(Y);
        }

        public static bool operator ==(Point<T> a, Point<T> b)
        {
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(Point<T> a, Point<T> b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
        }
    }
}
