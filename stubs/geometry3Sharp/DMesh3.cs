// Stand-in for geometry3Sharp (namespace g3, by ryanschmidt) written for this project: a triangle mesh
// with the members the project calls. Vertices and triangles are only appended, so IDs have no gaps.
using System.Collections.Generic;

namespace g3
{
    public enum MeshComponents
    {
        None = 0
    }

    public struct NewVertexInfo
    {
        public Vector3d v;

        public NewVertexInfo(Vector3d v)
        {
            this.v = v;
        }
    }

    public class DMesh3
    {
        public const int InvalidID = -1;
        internal const int NonManifoldID = -2;

        readonly List<Vector3d> _vertices = new List<Vector3d>();
        readonly List<Index3i> _triangles = new List<Index3i>();
        // Number of triangles on each undirected edge, keyed by its two vertex IDs.
        readonly Dictionary<long, int> _edgeTriangles = new Dictionary<long, int>();

        public DMesh3(MeshComponents flags = MeshComponents.None)
        {
        }

        /// <summary>Copies the vertices and triangles; normals, colours and UVs are not kept by this stand-in.</summary>
        public DMesh3(DMesh3 copy, bool bCompact = false, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
        {
            _vertices.AddRange(copy._vertices);
            _triangles.AddRange(copy._triangles);
            foreach (var edge in copy._edgeTriangles)
                _edgeTriangles.Add(edge.Key, edge.Value);
        }

        public int VertexCount => _vertices.Count;
        public int TriangleCount => _triangles.Count;
        public int MaxVertexID => _vertices.Count;
        internal int MaxTriangleID => _triangles.Count;

        public int AppendVertex(NewVertexInfo info)
        {
            _vertices.Add(info.v);
            return _vertices.Count - 1;
        }

        /// <summary>
        /// As in geometry3Sharp: InvalidID for a missing or repeated vertex, NonManifoldID when an edge
        /// already has two triangles; otherwise the new triangle ID.
        /// </summary>
        public int AppendTriangle(int v0, int v1, int v2)
        {
            if (!isVertex(v0) || !isVertex(v1) || !isVertex(v2) || v0 == v1 || v0 == v2 || v1 == v2)
                return InvalidID;
            long e0 = edgeKey(v0, v1), e1 = edgeKey(v1, v2), e2 = edgeKey(v2, v0);
            if (edgeCount(e0) >= 2 || edgeCount(e1) >= 2 || edgeCount(e2) >= 2)
                return NonManifoldID;
            _edgeTriangles[e0] = edgeCount(e0) + 1;
            _edgeTriangles[e1] = edgeCount(e1) + 1;
            _edgeTriangles[e2] = edgeCount(e2) + 1;
            _triangles.Add(new Index3i(v0, v1, v2));
            return _triangles.Count - 1;
        }

        public Vector3d GetVertex(int vID) => _vertices[vID];

        public void SetVertex(int vID, Vector3d vNewPos)
        {
            _vertices[vID] = vNewPos;
        }

        internal Index3i GetTriangle(int tID) => _triangles[tID];

        public IEnumerable<int> VertexIndices()
        {
            for (int i = 0; i < _vertices.Count; i++)
                yield return i;
        }

        public IEnumerable<Index3i> Triangles()
        {
            for (int i = 0; i < _triangles.Count; i++)
                yield return _triangles[i];
        }

        bool isVertex(int vID) => vID >= 0 && vID < _vertices.Count;
        int edgeCount(long key) => _edgeTriangles.TryGetValue(key, out int n) ? n : 0;
        static long edgeKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }
}
