// Stand-in for geometry3Sharp (namespace g3, by ryanschmidt) written for this project: a bounding-box
// tree over a mesh's triangles for ray picking, and the ray/triangle intersection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public class IntrRay3Triangle3
    {
        readonly Ray3d _ray;
        readonly Vector3d _v0, _v1, _v2;

        internal IntrRay3Triangle3(Ray3d ray, Vector3d v0, Vector3d v1, Vector3d v2)
        {
            _ray = ray;
            _v0 = v0;
            _v1 = v1;
            _v2 = v2;
        }

        /// <summary>Distance along the ray to the hit point, set by a successful Find.</summary>
        public double RayParameter;

        /// <summary>Two-sided ray/triangle test (Moller-Trumbore); hits on edges and corners count.</summary>
        internal bool Find()
        {
            const double eps = 1e-9;
            var e1 = _v1.Sub(_v0);
            var e2 = _v2.Sub(_v0);
            var p = _ray.Direction.Cross(e2);
            double det = e1.Dot(p);
            if (Math.Abs(det) < 1e-15)
                return false;
            var s = _ray.Origin.Sub(_v0);
            double u = s.Dot(p) / det;
            if (u < -eps || u > 1 + eps)
                return false;
            var q = s.Cross(e1);
            double v = _ray.Direction.Dot(q) / det;
            if (v < -eps || u + v > 1 + eps)
                return false;
            double t = e2.Dot(q) / det;
            if (t < 0)
                return false;
            RayParameter = t;
            return true;
        }
    }

    public static class MeshQueries
    {
        /// <summary>The intersection of the ray with triangle ti, or null when the ray misses it.</summary>
        public static IntrRay3Triangle3 TriangleIntersection(DMesh3 mesh, int ti, Ray3d ray)
        {
            var tri = mesh.GetTriangle(ti);
            var intr = new IntrRay3Triangle3(ray, mesh.GetVertex(tri.a), mesh.GetVertex(tri.b), mesh.GetVertex(tri.c));
            return intr.Find() ? intr : null;
        }
    }

    public class DMeshAABBTree3
    {
        public enum BuildStrategy
        {
            TopDownMidpoint
        }

        class Node
        {
            public Vector3d Min, Max;
            public Node Left, Right;
            public int[] Triangles;
        }

        const int LEAF_SIZE = 8;
        readonly DMesh3 _mesh;
        Node _root;

        public DMeshAABBTree3(DMesh3 m, bool autoBuild = false)
        {
            _mesh = m;
            if (autoBuild)
                Build();
        }

        /// <summary>Top-down build: each box is split at the midpoint of its triangle centroids' longest axis.</summary>
        public void Build(BuildStrategy eStrategy = BuildStrategy.TopDownMidpoint)
        {
            // The eStrategy argument is ignored here, and every ID below MaxTriangleID is put in
            // the tree without checking that it is a live triangle. geometry3Sharp honours the
            // chosen strategy and skips removed triangle IDs.
            var triangles = Enumerable.Range(0, _mesh.MaxTriangleID).ToArray();
            var centroids = new Vector3d[triangles.Length];
            foreach (int t in triangles)
            {
                var tri = _mesh.GetTriangle(t);
                centroids[t] = _mesh.GetVertex(tri.a).Add(_mesh.GetVertex(tri.b)).Add(_mesh.GetVertex(tri.c)).Scale(1.0 / 3);
            }
            _root = build(triangles, centroids);
        }

        Node build(int[] triangles, Vector3d[] centroids)
        {
            var node = new Node
            {
                Min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue),
                Max = new Vector3d(double.MinValue, double.MinValue, double.MinValue)
            };
            var cMin = node.Min;
            var cMax = node.Max;
            foreach (int t in triangles)
            {
                var tri = _mesh.GetTriangle(t);
                foreach (int v in new[] { tri.a, tri.b, tri.c })
                    grow(ref node.Min, ref node.Max, _mesh.GetVertex(v));
                grow(ref cMin, ref cMax, centroids[t]);
            }
            if (triangles.Length <= LEAF_SIZE)
            {
                node.Triangles = triangles;
                return node;
            }
            var extent = cMax.Sub(cMin);
            int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 : extent.y >= extent.z ? 1 : 2;
            double mid = (cMin[axis] + cMax[axis]) / 2;
            var left = triangles.Where(t => centroids[t][axis] < mid).ToArray();
            var right = triangles.Where(t => centroids[t][axis] >= mid).ToArray();
            if (left.Length == 0 || right.Length == 0)
            {
                // All centroids coincide on this axis: split the list in half instead.
                left = triangles.Take(triangles.Length / 2).ToArray();
                right = triangles.Skip(triangles.Length / 2).ToArray();
            }
            node.Left = build(left, centroids);
            node.Right = build(right, centroids);
            return node;
        }

        static void grow(ref Vector3d min, ref Vector3d max, Vector3d p)
        {
            min = new Vector3d(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            max = new Vector3d(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        }

        /// <summary>The ID of the nearest triangle the ray hits within fMaxDist, or DMesh3.InvalidID.</summary>
        public int FindNearestHitTriangle(Ray3d ray, double fMaxDist = double.MaxValue)
        {
            if (_root == null)
                Build();
            int hit = DMesh3.InvalidID;
            double nearest = fMaxDist;
            var stack = new Stack<Node>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!rayHitsBox(ray, node, nearest))
                    continue;
                if (node.Triangles == null)
                {
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                    continue;
                }
                foreach (int t in node.Triangles)
                {
                    var intr = MeshQueries.TriangleIntersection(_mesh, t, ray);
                    if (intr != null && intr.RayParameter < nearest)
                    {
                        nearest = intr.RayParameter;
                        hit = t;
                    }
                }
            }
            return hit;
        }

        // Slab test against the node box, widened by a small tolerance so rays along a face still count.
        static bool rayHitsBox(Ray3d ray, Node node, double maxDist)
        {
            double tMin = 0, tMax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                double tol = 1e-9 * (1 + Math.Abs(node.Max[i]) + Math.Abs(node.Min[i]));
                double lo = node.Min[i] - tol, hi = node.Max[i] + tol;
                double o = ray.Origin[i], d = ray.Direction[i];
                if (Math.Abs(d) < 1e-15)
                {
                    if (o < lo || o > hi)
                        return false;
                    continue;
                }
                double t1 = (lo - o) / d, t2 = (hi - o) / d;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax)
                    return false;
            }
            return true;
        }
    }
}
