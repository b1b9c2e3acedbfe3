/*
 * Holds one triangle as three vertex indexes, allocated on construction.
 */
namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    public class TriangleIndexes
    {
        public int[] VertexIndex = new int[3];
    }
}
