/*
 * Tests boundary import and handling in VectorStructures. A .pctv file is built from the KML
 * fixture in KmlBoundaryTests followed by its MD5 hash, then imported both intact and with one bit
 * flipped. The other tests move boundaries from UTM zone 55S to 56S, and group a list of rings
 * into outlines with holes.
 */
using SharpKml.Dom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using VectorStructures.Boundaries;
using VectorStructures.Helpers;
using Xunit;
using Kml = GradeDesign.Tests.SharpKmlHelpers.KmlBoundaryTests;
using Point = System.Windows.Point;

namespace GradeDesign.Tests.VectorStructures
{
    public class BoundaryImportTests
    {
        [Fact]
        public void PctvBoundaryWithHoleImportsAsOneOutlineWithItsInnerRing()
        {
            var kml = Kml.KmlBytes(new Placemark { Geometry = Kml.PolygonWithHole() });
            // The file is the KML followed by the 16-byte MD5 hash of that KML, the layout the
            // importer checks.
            var bytes = kml.Concat(MD5.Create().ComputeHash(kml)).ToArray();
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pctv");
            File.WriteAllBytes(path, bytes);

            var result = BoundaryImportHelpers.ImportBoundariesAsPctv(path);
            Assert.Equal("", result.ErrorMessage);
            // The import gives one MultiBoundary holding one region: the plain polygon with its
            // hole.
            var region = Assert.Single(Assert.Single(result.Boundaries).Boundaries);
            // The identical-ring check drops each ring's closing point.
            Assert.Equal(4, region.Boundary.Count);
            // The hole's four points come back as 3.
            Assert.Equal(3, Assert.Single(region.InnerRings).Count);
            // The field at 150E falls in zone 56, on the southern side.
            Assert.Equal(56, result.Boundaries[0].UtmZone);
            Assert.Equal("S", result.UtmNS);

            // Any change to the KML leaves the stored hash unmatched and nothing is read.
            bytes[kml.Length - 3] ^= 1;
            File.WriteAllBytes(path, bytes);
            result = BoundaryImportHelpers.ImportBoundariesAsPctv(path);
            // A failed hash check is reported through the error message with no boundaries, not by
            // throwing.
            Assert.Equal("Invalid PCTV file hash.", result.ErrorMessage);
            Assert.Empty(result.Boundaries);
        }

        [Fact]
        public void ConvertToNewUtmMovesEveryRingToTheNewZone()
        {
            // 35S 150E is (773798.10, 6122843.31) in zone 55S and (226201.90, 6122843.31) in zone 56S.
            var ring = new List<Point> { new Point(773798.10, 6122843.31) };
            // The same list object is both the outline and the inner ring. The expected
            // coordinates hold only if that point is moved from zone 55 to 56 exactly once.
            var region = new SingleBoundary { Boundary = ring, InnerRings = new List<List<Point>> { ring } };
            var result = new BoundaryImportResult { UtmZone = 55, UtmNS = "S", Boundaries = new List<MultiBoundary> { new MultiBoundary { Boundaries = new List<SingleBoundary> { region } } } };

            result.ConvertToNewUtm(56, "S");

            foreach (var p in new[] { region.Boundary[0], region.InnerRings[0][0] })
            {
                Assert.Equal(226201.90, p.X, 0.02);
                Assert.Equal(6122843.31, p.Y, 0.02);
            }
            Assert.Equal(56, result.UtmZone);
            // The zone is stored on the result and on each MultiBoundary, and both must be
            // updated.
            Assert.Equal(56, result.Boundaries[0].UtmZone);
        }

        [Fact]
        public void RingsAreGroupedWithoutTheEmptyOnesAndWithoutChangingTheCallersRings()
        {
            // Counter-clockwise, so grouping turns the outline round to clockwise.
            var outline = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(10, 10), new Point(0, 10) };
            var hole = new List<Point> { new Point(2, 2), new Point(2, 4), new Point(4, 4), new Point(4, 2) };

            // Item2 holds the grouped boundaries; the hole lies inside the outline, and the empty
            // third ring must be dropped.
            var boundaries = MultiBoundaryHelpers.CreateBoundariesFromRings(new List<List<Point>> { outline, hole, new List<Point>() }).Item2;

            var region = Assert.Single(Assert.Single(boundaries).Boundaries);
            Assert.Single(region.InnerRings);
            Assert.NotSame(outline, region.Boundary);
            // Reversing the caller's list would put (10, 10) at index 1, so this shows that the
            // clockwise outline was built as a new list.
            Assert.Equal(new Point(10, 0), outline[1]);
        }
    }
}
