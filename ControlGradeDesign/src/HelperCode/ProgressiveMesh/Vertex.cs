namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// A mesh vertex at its source position.
    /// </summary>
    public class Vertex
    {
        public Vec3 Source;
    }
}
