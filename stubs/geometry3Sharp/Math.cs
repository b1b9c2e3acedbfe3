// Stand-in for geometry3Sharp (namespace g3, by ryanschmidt) written for this project: the vector, index
// and ray types the project uses.
namespace g3
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;
        internal Vector3d Cross(Vector3d v) => new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        internal double Length => System.Math.Sqrt(Dot(this));
        /// <summary>
        /// Only a zero length stays unscaled; geometry3Sharp returns the zero vector for any length
        /// up to its epsilon, so tiny vectors differ.
        /// </summary>
        internal Vector3d Normalized => Length > 0 ? Scale(1 / Length) : this;
        internal double this[int i] => i == 0 ? x : i == 1 ? y : z;
        internal Vector3d Add(Vector3d v) => new Vector3d(x + v.x, y + v.y, z + v.z);
        internal Vector3d Sub(Vector3d v) => new Vector3d(x - v.x, y - v.y, z - v.z);
        internal Vector3d Scale(double f) => new Vector3d(x * f, y * f, z * f);
    }

    public struct Index3i
    {
        public int a;
        public int b;
        public int c;

        public Index3i(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }

    public struct Ray3d
    {
        public Vector3d Origin;
        public Vector3d Direction;

        public Ray3d(Vector3d origin, Vector3d direction, bool bIsNormalized = false)
        {
            Origin = origin;
            Direction = bIsNormalized ? direction : direction.Normalized;
        }

        public Vector3d PointAt(double d) => Origin.Add(Direction.Scale(d));
    }
}
