/*
 * Holds a mesh vertex position as three public float fields, with component-wise addition and
 * division by a scalar for summing positions and scaling the sum.
 */
namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// Position of a mesh vertex.
    /// </summary>
    public struct Vec3
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vec3 operator /(Vec3 a, float d) => new Vec3(a.X / d, a.Y / d, a.Z / d);
    }
}
