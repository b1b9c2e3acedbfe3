/*
 * Each test writes point features to a temporary shapefile with NetTopologySuite's Esri writer,
 * reads it back with LoadShapefilePointsAsCsv, and compares the CSV text exactly. The CSV lists
 * Longitude and Latitude, then the attribute columns, then time. Rows are separated by '\n' and no
 * trailing newline follows the last row. Points sharing a time and having only numeric attributes
 * merge into one row. Rows whose text attributes differ are kept apart.
 */
using System.IO;
using System.Linq;
using JohnDeereInterface;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace GradeDesign.Tests.JohnDeereInterface
{
    public class ShapefileHelpersTests
    {
        [Fact]
        public void PointShapefileWithoutTimeColumnGivesOneRowPerPoint()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "points.shp");
            try
            {
                var factory = new GeometryFactory();
                var features = new[] { (151.5, -27.25, 401.5), (151.75, -27.5, 402.25) }.Select(p =>
                    new Feature(factory.CreatePoint(new Coordinate(p.Item1, p.Item2)), new AttributesTable { { "Elevation", p.Item3 } }));
                Shapefile.WriteAllFeatures(features, path);

                var csv = ShapefileHelpers.LoadShapefilePointsAsCsv(path, null);

                // The file has no time column, yet the header still ends in time and each row ends
                // in an empty time field after a trailing comma.
                Assert.Equal("Longitude,Latitude,Elevation,time\n151.5,-27.25,401.5,\n151.75,-27.5,402.25,", csv);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // Writes one point per attribute table, at (151.5, -27.25), (151.75, -27.5), ..., and reads the file back.
        private static string loadPoints(params AttributesTable[] attributes)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "points.shp");
            try
            {
                var factory = new GeometryFactory();
                // Point i goes at (151.5 + 0.25 i, -27.25 - 0.25 i), so the first two points are
                // (151.5, -27.25) and (151.75, -27.5).
                Shapefile.WriteAllFeatures(attributes.Select((a, i) => new Feature(factory.CreatePoint(new Coordinate(151.5 + 0.25 * i, -27.25 - 0.25 * i)), a)), path);
                return ShapefileHelpers.LoadShapefilePointsAsCsv(path, null);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PointsWithTheSameTimeMergeIntoTheirMean()
        {
            var csv = loadPoints(new AttributesTable { { "Elevation", 10.0 }, { "time", "08:00" } }, new AttributesTable { { "Elevation", 20.0 }, { "time", "08:00" } });

            // The merged row is the mean of both points, for example (151.5 + 151.75) / 2 =
            // 151.625, (-27.25 - 27.5) / 2 = -27.375 and (10 + 20) / 2 = 15.
            Assert.Equal("Longitude,Latitude,Elevation,time\n151.625,-27.375,15,08:00", csv);
        }

        [Fact]
        public void SameTimePointsWithDifferentTextAreAllWritten()
        {
            var csv = loadPoints(new AttributesTable { { "Name", "A" }, { "time", "08:00" } }, new AttributesTable { { "Name", "B" }, { "time", "08:00" } });

            // The Name values differ, so the two points stay as separate rows even though their
            // time matches.
            Assert.Equal("Longitude,Latitude,Name,time\n151.5,-27.25,A,08:00\n151.75,-27.5,B,08:00", csv);
        }
    }
}
