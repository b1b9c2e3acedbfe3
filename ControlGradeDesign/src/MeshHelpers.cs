using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using ControlGradeDesign.Windows;
using g3;
using MapLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// Triangle meshes of elevation grids for the DXF, STL, LandXML and Ezigrade exports: building
    /// them, thinning them to a share of their triangles, measuring how far a thinned mesh lies from
    /// its grid, and closing a surface into a solid.
    /// </summary>
    public static class MeshHelpers
    {
        /// <summary>
        /// One vertex per valid cell, XY relative to the first valid cell; that offset is returned
        /// with the mesh.
        /// </summary>
        public static (DMesh3, Point) ToMesh(SerializableGridLayer gridLayer)
        {
            var (meshes, offset) = WindowExportLandXml.ToMeshes(new List<SerializableGridLayer> { gridLayer });
            return (meshes[0], offset);
        }

        public static (DMesh3, Point) ToMesh(RasterStore rasterStore)
        {
            return ToMesh(rasterStore.ToSerializableGridLayer());
        }

        /// <summary>
        /// Keeps about <paramref name="quality"/> percent of the triangles by clustering vertices on
        /// a square XY grid: each cluster keeps the original vertex nearest its centre, so kept
        /// heights stay exact. Triangles that collapse or flip are dropped. 100 % gives a copy.
        /// </summary>
        public static DMesh3 SimplifyMeshByTrianglePercentage(DMesh3 mesh, double quality, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            if (mesh == null) return null;
            progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, "Simplifying mesh..."));
            if (quality >= 100 || mesh.TriangleCount == 0) return new DMesh3(mesh);

            // For an even mesh the triangle count goes with the inverse square of the spacing, so a
            // cell of sqrt(2 * area / target) leaves about the target count.
            double area = 0;
            foreach (var t in mesh.Triangles())
                area += Math.Abs(signedArea(mesh, t));
            double target = Math.Max(1, mesh.TriangleCount * Math.Max(quality, 0.01) / 100.0);
            double cell = Math.Sqrt(2 * area / target);
            if (!(cell > 0)) return new DMesh3(mesh);

            // pick the vertex nearest each cluster centre
            var best = new Dictionary<(long, long), int>();
            foreach (int v in mesh.VertexIndices())
            {
                canceller.ThrowIfCancellationRequested();
                var p = mesh.GetVertex(v);
                var key = ((long)Math.Floor(p.x / cell), (long)Math.Floor(p.y / cell));
                if (!best.TryGetValue(key, out int kept) || distanceToCentre(p, key, cell) < distanceToCentre(mesh.GetVertex(kept), key, cell))
                    best[key] = v;
            }

            var result = new DMesh3(MeshComponents.None);
            var newIds = new Dictionary<int, int>();
            int mapVertex(int v)
            {
                var p = mesh.GetVertex(v);
                int rep = best[((long)Math.Floor(p.x / cell), (long)Math.Floor(p.y / cell))];
                if (!newIds.TryGetValue(rep, out int id))
                {
                    id = result.AppendVertex(new NewVertexInfo(mesh.GetVertex(rep)));
                    newIds[rep] = id;
                }
                return id;
            }

            int done = 0;
            foreach (var t in mesh.Triangles())
            {
                canceller.ThrowIfCancellationRequested();
                var nt = new Index3i(mapVertex(t.a), mapVertex(t.b), mapVertex(t.c));
                // collapsed triangles go, and so do those turned over by the move
                if (nt.a != nt.b && nt.b != nt.c && nt.a != nt.c &&
                    Math.Sign(signedArea(result, nt)) == Math.Sign(signedArea(mesh, t)))
                    result.AppendTriangle(nt.a, nt.b, nt.c);
                if (progressChanged != null && ++done % 10000 == 0)
                    progressChanged(null, new ProgressChangedEventArgs((int)(100.0 * done / mesh.TriangleCount), "Simplifying mesh..."));
            }
            progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, "Simplifying mesh..."));
            return result;
        }

        /// <summary>
        /// Sets every vertex height from <paramref name="getElevation"/> at the vertex position plus
        /// the offset; NaN where it has none. Returns the same mesh.
        /// </summary>
        public static DMesh3 SetMeshElevationsFrom(this DMesh3 mesh, Point offset, Func<Point, double?> getElevation, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            int done = 0;
            foreach (int v in mesh.VertexIndices())
            {
                canceller.ThrowIfCancellationRequested();
                var p = mesh.GetVertex(v);
                p.z = getElevation(new Point(p.x + offset.X, p.y + offset.Y)) ?? double.NaN;
                mesh.SetVertex(v, p);
                if (progressChanged != null && ++done % 10000 == 0)
                    progressChanged(null, new ProgressChangedEventArgs((int)(100.0 * done / mesh.VertexCount), "Setting mesh heights..."));
            }
            return mesh;
        }

        /// <summary>
        /// Mean absolute height difference (m, i.e. m³ per m²) between the mesh and the valid cells
        /// of the grid; 0 when the grid has no valid cell.
        /// </summary>
        public static double AverageDiffFromGridLayer(DMesh3 mesh, Point offset, SerializableGridLayer gridLayer, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            var (error, area) = WindowExportLandXml.UpdateErrors(mesh, offset, gridLayer, canceller);
            return area > 0 ? error / area : 0;
        }

        public static double AverageDiffFromGridLayer(DMesh3 mesh, Point offset, RasterStore rasterStore, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            return AverageDiffFromGridLayer(mesh, offset, rasterStore.ToSerializableGridLayer(), progressChanged, canceller);
        }

        /// <summary>
        /// Closes a surface into a solid: a flat copy of the surface 1 m below its lowest vertex
        /// (triangles turned over) and walls along every open edge.
        /// </summary>
        public static void CloseSolid(DMesh3 mesh)
        {
            var top = new List<Index3i>(mesh.Triangles());
            if (top.Count == 0) return;

            double minZ = double.MaxValue;
            foreach (int v in mesh.VertexIndices())
                minZ = Math.Min(minZ, mesh.GetVertex(v).z);
            double baseZ = minZ - 1;

            var bottom = new Dictionary<int, int>();
            int below(int v)
            {
                if (!bottom.TryGetValue(v, out int id))
                {
                    var p = mesh.GetVertex(v);
                    id = mesh.AppendVertex(new NewVertexInfo(new Vector3d(p.x, p.y, baseZ)));
                    bottom[v] = id;
                }
                return id;
            }

            // an open edge is one that only one triangle uses; its direction is kept from that triangle
            var edgeUse = new Dictionary<(int, int), int>();
            void count(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a);
                edgeUse[key] = edgeUse.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            foreach (var t in top)
            {
                count(t.a, t.b);
                count(t.b, t.c);
                count(t.c, t.a);
            }

            foreach (var t in top)
            {
                mesh.AppendTriangle(below(t.a), below(t.c), below(t.b));
                foreach (var (a, b) in new[] { (t.a, t.b), (t.b, t.c), (t.c, t.a) })
                {
                    if (edgeUse[a < b ? (a, b) : (b, a)] != 1) continue;
                    // the wall runs the edge b->a, against the surface, so every edge of the solid
                    // is used once each way
                    mesh.AppendTriangle(b, a, below(a));
                    mesh.AppendTriangle(b, below(a), below(b));
                }
            }
        }

        static double signedArea(DMesh3 mesh, Index3i t)
        {
            var a = mesh.GetVertex(t.a);
            var b = mesh.GetVertex(t.b);
            var c = mesh.GetVertex(t.c);
            return ((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) / 2;
        }

        static double distanceToCentre(Vector3d p, (long, long) key, double cell)
        {
            double dx = p.x - (key.Item1 + 0.5) * cell;
            double dy = p.y - (key.Item2 + 0.5) * cell;
            return dx * dx + dy * dy;
        }
    }
}
