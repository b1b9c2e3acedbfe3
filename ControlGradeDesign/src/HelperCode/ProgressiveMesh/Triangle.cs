namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    /// <summary>
    /// A mesh face by its three corners.
    /// </summary>
    public class Triangle
    {
        public Vertex[] Vertices = new Vertex[3];
    }
}
