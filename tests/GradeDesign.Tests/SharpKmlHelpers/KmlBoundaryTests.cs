/*
 * Builds a KML document in memory with SharpKml and reads it back through the Boundaries and KmlIo
 * helpers. The document holds a polygon with a hole, the same polygon inside a multi-geometry, and
 * a point and a line placemark. The fixture helpers are internal so that BoundaryImportTests can
 * reuse the same polygon and bytes. The asserts check ring order and point counts, leaving out
 * inner rings, the order of extracted placemarks, and the UTM zone chosen for the field.
 */
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using SharpKmlHelpers;
using System.IO;
using System.Linq;
using Xunit;

namespace GradeDesign.Tests.SharpKmlHelpers
{
    public class KmlBoundaryTests
    {
        // A field near 150E 27S with a hole, as longitude,latitude pairs.
        internal static readonly double[] Outer = { 150.0, -27.0, 150.01, -27.0, 150.01, -27.01, 150.0, -27.01, 150.0, -27.0 };
        /// <summary>
        /// The hole closes on its first point after three corners, so it has four points against
        /// the outer ring's five.
        /// </summary>
        internal static readonly double[] Hole = { 150.004, -27.004, 150.006, -27.004, 150.006, -27.006, 150.004, -27.004 };

        internal static Polygon PolygonWithHole()
        {
            var polygon = new Polygon { OuterBoundary = new OuterBoundary { LinearRing = Ring(Outer) } };
            polygon.AddInnerBoundary(new InnerBoundary { LinearRing = Ring(Hole) });
            return polygon;
        }

        internal static byte[] KmlBytes(params Feature[] features)
        {
            var folder = new Folder();
            foreach (var feature in features)
                folder.AddFeature(feature);
            using (var stream = new MemoryStream())
            {
                KmlFile.Create(new Kml { Feature = folder }, false).Save(stream);
                return stream.ToArray();
            }
        }

        private static LinearRing Ring(double[] lonLat)
        {
            var ring = new LinearRing { Coordinates = new CoordinateCollection() };
            for (int i = 0; i < lonLat.Length; i += 2)
                ring.Coordinates.Add(new Vector(lonLat[i + 1], lonLat[i]));
            return ring;
        }

        [Fact]
        public void BoundaryWrittenToKmlReadsBackWithItsRings()
        {
            var multi = new MultipleGeometry();
            multi.AddGeometry(PolygonWithHole());
            var point = KmlIo.CreatePointPlacemark(new System.Windows.Point(150.5, -27.25), "A", "abPointStyle");
            var line = KmlIo.CreatePolylinePlacemark(new[] { new System.Windows.Point(150, -27), new System.Windows.Point(151, -28) }, "AB", "lineStyle");
            Kml kml;
            using (var stream = new MemoryStream(KmlBytes(new Placemark { Geometry = PolygonWithHole() }, new Placemark { Geometry = multi }, point, line)))
                kml = (Kml)KmlFile.Load(stream).Root;

            var rings = Boundaries.GetAllBoundariesInLl(kml);
            // Each polygon gives its outer ring and then its inner ring, in document order: 5 and
            // 4 from the plain polygon, then 5 and 4 from the multi-geometry copy. The point and
            // line placemarks add no rings.
            Assert.Equal(new[] { 5, 4, 5, 4 }, rings.Select(r => r.Length));
            Assert.Equal(new System.Windows.Point(150.01, -27.0), rings[0][1]);
            // rings[3] is the multi-geometry's hole, read back with longitude as X and latitude as
            // Y.
            Assert.Equal(new System.Windows.Point(150.006, -27.006), rings[3][2]);
            // Passing false leaves out the inner rings, so only the two outer rings remain.
            Assert.Equal(2, Boundaries.GetAllBoundariesInLl(kml, false).Count);
            var placemarks = KmlIo.ExtractPlacemarks(kml.Feature);
            Assert.Equal(4, placemarks.Count);
            // The four placemarks come back in the order they were added, so index 2 is the point.
            Assert.Equal(150.5, ((SharpKml.Dom.Point)placemarks[2].Geometry).Coordinate.Longitude);

            int zone = -1;
            string ns = "";
            var utm = Boundaries.GetAllInnerAndOuterBoundariesInUtm(kml, ref zone, ref ns);
            Assert.Equal(4, utm.Count);
            // Longitude 150 gives zone floor((150 + 180) / 6) + 1 = 56, and the negative latitude
            // puts the field in the southern hemisphere.
            Assert.Equal(56, zone);
            Assert.Equal("S", ns);
        }
    }
}
