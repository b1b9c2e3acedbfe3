/*
 * Connects two vertices of a progressive mesh and keeps the set of triangles that share this edge.
 */
using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode.ProgressiveMesh
{
    public class Edge
    {       
        public Vertex V1;
        public Vertex V2;

        /// <summary>
        /// Midpoint of the endpoints' Source positions: (0,0,0) and (2,0,0) give (1,0,0).
        /// </summary>
        public Vec3 HalfEdgePosition => (V1.Source + V2.Source) / 2f;

        public bool Contains(Vertex v)
        {
            return V1 == v || V2 == v;
        }

        public HashSet<Triangle> Faces = new HashSet<Triangle>();       
    }
}
