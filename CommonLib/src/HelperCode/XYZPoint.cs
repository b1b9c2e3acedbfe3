using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A point with an optional Z; HasZ is false until a Z is given (by a constructor or by
    /// setting Z). Equality compares X, Y and Z.
    /// </summary>
    public class XYZPoint<T> : IEquatable<XYZPoint<T>>
    {
        private T _z;

        public T X { get; set; }
        public T Y { get; set; }

        public T Z
        {
            get => _z;
            set
            {
                _z = value;
                HasZ = true;
            }
        }

        public bool HasZ { get; set; }

        public object Tag { get; set; }

        public XYZPoint()
        {
        }

        public XYZPoint(T x, T y)
        {
            X = x;
            Y = y;
        }

        public XYZPoint(T x, T y, T z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public XYZPoint(Point point)
        {
            X = fromDouble(point.X);
            Y = fromDouble(point.Y);
        }

        public XYZPoint(Point point, T z) : this(point)
        {
            Z = z;
        }

        public XYZPoint(Point3D point) : this(fromDouble(point.X), fromDouble(point.Y), fromDouble(point.Z))
        {
        }

        public Point ToPoint()
        {
            return new Point(toDouble(X), toDouble(Y));
        }

        public Point3D ToPoint3D()
        {
            return new Point3D(toDouble(X), toDouble(Y), toDouble(Z));
        }

        public static implicit operator Point(XYZPoint<T> point) => point.ToPoint();

        public static implicit operator Point3D(XYZPoint<T> point) => point.ToPoint3D();

        public bool Equals(XYZPoint<T> other)
        {
            var comparer = EqualityComparer<T>.Default;
            return !(other is null) && comparer.Equals(X, other.X) && comparer.Equals(Y, other.Y) && comparer.Equals(Z, other.Z);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as XYZPoint<T>);
        }

        public override int GetHashCode()
        {
            var comparer = EqualityComparer<T>.Default;
            return ((comparer.GetHashCode(X) * 397) ^ comparer.GetHashCode(Y)) * 397 ^ comparer.GetHashCode(Z);
        }

        public override string ToString()
        {
            return HasZ
                ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z)
                : string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
        }

        private static T fromDouble(double value)
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private static double toDouble(T value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The double-valued point used throughout: X is the easting (or longitude), Y the northing
    /// (or latitude) and Z the elevation.
    /// </summary>
    public class XYZPoint : XYZPoint<double>
    {
        public XYZPoint()
        {
        }

        public XYZPoint(double x, double y) : base(x, y)
        {
        }

        public XYZPoint(double x, double y, double z) : base(x, y, z)
        {
        }

        public XYZPoint(Point point) : base(point)
        {
        }

        public XYZPoint(Point point, double z) : base(point, z)
        {
        }

        public XYZPoint(Point3D point) : base(point)
        {
        }

        /// <summary>
        /// The X coordinate under the name a reprojection of survey points uses.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public double EasternFeet { get => X; set => X = value; }

        /// <summary>
        /// The Y coordinate under the name a reprojection of survey points uses.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public double NorthernFeet { get => Y; set => Y = value; }

        /// <summary>
        /// The Z coordinate under the name a reprojection of survey points uses.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public double ElevationM { get => Z; set => Z = value; }
    }

    /// <summary>
    /// A point that carries several Z values (one per layer) at one X/Y.
    /// </summary>
    public class MultiXYZPoint<T>
    {
        public T X { get; set; }
        public T Y { get; set; }
        public List<T> Z { get; set; }

        public MultiXYZPoint()
        {
            Z = new List<T>();
        }

        public MultiXYZPoint(T x, T y, List<T> z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public MultiXYZPoint(T x, T y, T z) : this(x, y, new List<T> { z })
        {
        }
    }
}
