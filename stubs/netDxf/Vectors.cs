// Stand-in for netDxf (the DXF library by Daniel Carvajal) written for this project: Vector2 and Vector3.
using System;

namespace netDxf
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        // As in netDxf: components are compared with a 1e-12 tolerance.
        public bool Equals(Vector2 other) => Math.Abs(X - other.X) <= 1e-12 && Math.Abs(Y - other.Y) <= 1e-12;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode();
        public static bool operator ==(Vector2 u, Vector2 v) => u.Equals(v);
        public static bool operator !=(Vector2 u, Vector2 v) => !u.Equals(v);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public bool Equals(Vector3 other) => Math.Abs(X - other.X) <= 1e-12 && Math.Abs(Y - other.Y) <= 1e-12 && Math.Abs(Z - other.Z) <= 1e-12;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public static bool operator ==(Vector3 u, Vector3 v) => u.Equals(v);
        public static bool operator !=(Vector3 u, Vector3 v) => !u.Equals(v);
    }
}
