// Stand-in for geometry3Sharp (namespace g3, by ryanschmidt) written for this project: StandardMeshWriter
// for ASCII STL files (the only format the project writes).
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace g3
{
    public enum IOCode
    {
        Ok = 0,
        UnknownFormatError = 2
    }

    public struct IOWriteResult
    {
        public IOCode code;
        public string message;

        internal IOWriteResult(IOCode code, string message)
        {
            this.code = code;
            this.message = message;
        }
    }

    public class WriteMesh
    {
        internal readonly DMesh3 Mesh;

        public WriteMesh(DMesh3 mesh)
        {
            Mesh = mesh;
        }
    }

    public struct WriteOptions
    {
        internal bool bWriteBinary;

        public static readonly WriteOptions Defaults = new WriteOptions { bWriteBinary = false };
    }

    public class StandardMeshWriter
    {
        /// <summary>Writes all meshes as one ASCII STL solid; other file types give UnknownFormatError.</summary>
        public IOWriteResult Write(string sFilename, List<WriteMesh> vMeshes, WriteOptions options)
        {
            string extension = Path.GetExtension(sFilename).ToLowerInvariant();
            // Only ASCII STL is written here. Any other extension, or bWriteBinary, returns
            // UnknownFormatError. geometry3Sharp's StandardMeshWriter also writes OBJ, OFF and
            // binary STL.
            if (extension != ".stl" || options.bWriteBinary)
                return new IOWriteResult(IOCode.UnknownFormatError, "format " + extension + " is not supported");

            using (var writer = new StreamWriter(sFilename))
            {
                writer.WriteLine("solid mesh");
                foreach (var writeMesh in vMeshes)
                {
                    var mesh = writeMesh.Mesh;
                    foreach (var tri in mesh.Triangles())
                    {
                        Vector3d a = mesh.GetVertex(tri.a), b = mesh.GetVertex(tri.b), c = mesh.GetVertex(tri.c);
                        writer.WriteLine("facet normal " + format(b.Sub(a).Cross(c.Sub(a)).Normalized));
                        writer.WriteLine("outer loop");
                        writer.WriteLine("vertex " + format(a));
                        writer.WriteLine("vertex " + format(b));
                        writer.WriteLine("vertex " + format(c));
                        writer.WriteLine("endloop");
                        writer.WriteLine("endfacet");
                    }
                }
                writer.WriteLine("endsolid mesh");
            }
            return new IOWriteResult(IOCode.Ok, "");
        }

        static string format(Vector3d v) => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R}", v.x, v.y, v.z);
    }
}
