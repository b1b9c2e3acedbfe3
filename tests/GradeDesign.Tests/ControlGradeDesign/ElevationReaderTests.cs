/*
 * Each test writes a small elevation file into its own temporary folder, runs one reader over it,
 * and checks the envelope, cell layout, null cells, heights or UTM zone that come back. xUnit
 * builds a new instance for every test, so the constructor and Dispose give each test an empty
 * folder and then delete it. The two helpers are shared by all tests: write saves text files with
 * bare newlines, and values reduces a store to its sorted non-null heights, so checks do not
 * depend on cell order. Private members are reached by reflection where the public path needs WPF.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ControlGradeDesign;
using ControlGradeDesign.HelperCode;
using DotSpatial.Projections;
using JsonGridLib;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlGradeDesign
{
    /// <summary>
    /// The import command asks a reader for the UTM zone, then for its elevations; the elevations
    /// come from the reader's read step, wrapped in an ElevationLayerVariables that Mono cannot
    /// load (it holds WPF bitmaps). So each test writes a tiny file and goes through the read step.
    /// LandXML's zone check names MessageBox: its grids are read without it. Not here: Tordara, TCI and .gps (their layers
    /// only), and LAS (read inside the main control).
    /// </summary>
    public class ElevationReaderTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form makes the folder name unique, so parallel or repeated runs never
        /// share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gd017-" + Guid.NewGuid().ToString("N"));

        public ElevationReaderTests() => Directory.CreateDirectory(_folder);

        /// <summary>
        /// The recursive delete also removes every file the test wrote into the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        private string write(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            // Carriage returns are dropped, so every text file has plain newline line ends
            // whatever the source holds.
            File.WriteAllText(path, text.Replace("\r", ""));
            return path;
        }

        /// <summary>
        /// Cast flattens the 2-D grid, null cells are removed, and the rest are sorted; for the
        /// grid {{1.5, 4}, {2, 5.25}, {3, 6}} this gives 1.5, 2, 3, 4, 5.25, 6.
        /// </summary>
        private static double[] values(RasterStore store) =>
            store.GetGrid().Cast<double>().Where(v => v != store.NullValue).OrderBy(v => v).ToArray();

        // The reader's grid wrapped as GetElevations wraps it, with the raster's own null value.
        [Fact]
        public void LandXmlTriangleLeavesTheCellsOutsideItNull()
        {
            // LandXML points give northing, easting and height, so this is a right triangle at
            // (500000, 6000000) with 20 m legs running east and north, flat at 10 m.
            var path = write("t.xml", "<LandXML><Surfaces><Surface name=\"T\"><Definition><Pnts><P id=\"1\">6000000 500000 10</P><P id=\"2\">6000000 500020 10</P>"
                + "<P id=\"3\">6000020 500000 10</P></Pnts><Faces><F>1 2 3</F></Faces></Definition></Surface></Surfaces></LandXML>");
            var reader = new LandXmlSurfacesReader();
            // produceGrids is private and is invoked by reflection; Single fails the test unless
            // the file yields exactly one surface.
            var surface = ((IEnumerable)typeof(LandXmlSurfacesReader).GetMethod("produceGrids", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(reader, new object[] { path, KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone55S"), 2.0 })).Cast<object>().Single();
            // The extent is read after produceGrids has run, and the raster is placed with it.
            var raster = new RasterStoreFast { Envelope = reader.Extent };
            // OutGrid is a field on the returned surface object, and it is read by reflection as
            // well.
            raster.SetGrid((double[,])surface.GetType().GetField("OutGrid").GetValue(surface));

            // (500003, 6000003) is 6 m along both legs, well inside the triangle; (500017,
            // 6000017) is 34 m along them, past the 20 m hypotenuse, so its cell stays null.
            Assert.Equal(10, raster.GetRasterValue(500003, 6000003).Value, 6);
            Assert.Null(raster.GetRasterValue(500017, 6000017));
        }

        [Fact]
        public void EsriAsciiGridGivesCornerExtentAndRowsFromTheTop()
        {
            // Three columns and two rows of 2 m cells give a 6 by 4 envelope from the lower-left
            // corner; the grid is [column, row] and row 0 is the first data line.
            var path = write("g.asc", "ncols 3\nnrows 2\nxllcorner 500000\nyllcorner 6000000\ncellsize 2\nNODATA_value -9999\n1 2 3\n4 -9999 6\n");
            var store = new EsriAsciiGridReader().Read(path);

            Assert.Equal(new Rect(500000, 6000000, 6, 4), store.Envelope);
            var grid = store.GetGrid();
            Assert.Equal(1, grid[0, 0]);
            Assert.Equal(6, grid[2, 1]);
            // The -9999 cell reads back as the store's own null value, not as -9999.
            Assert.Equal(store.NullValue, grid[1, 1]);
        }

        [Fact]
        public void XyzGridFindsCellSizeAndExtentFromThePoints()
        {
            // Six points 2 m apart, with a text header line that the reader must skip.
            var path = write("g.xyz", "x y z\n500000 6000000 10\n500002 6000000 11\n500004 6000000 12\n500000 6000002 13\n500002 6000002 14\n500004 6000002 15\n");
            var reader = new XyzGridReader();
            // A file of bare coordinates gives 0 here.
            Assert.Equal(0, reader.GetUtmZone(path, out _, out _));
            var samples = reader.Read(path);

            Assert.Equal(6, samples.Count);
            Assert.Equal(3, reader.Columns);
            Assert.Equal(2, reader.Rows);
            // The points are cell centres, so the extent starts one half cell (1 m) below the
            // smallest point: 3 × 2 m wide and 2 × 2 m high.
            Assert.Equal(new Rect(499999, 5999999, 6, 4), reader.Extent);
            // Samples keep their file order, so the last one is the last line.
            Assert.Equal(15, samples.Last().Z);
        }

        [Fact]
        public void SurferAsciiGridPutsTheFirstRowInTheSouth()
        {
            // DSAA header: column and row counts, x range, y range, z range. (4 − 0) / (3 − 1)
            // gives a 2 m cell width.
            var path = write("g.grd", "DSAA\n3 2\n0 4\n0 2\n1 6\n1 2 3\n4 5 6\n");
            var reader = new SurferGridReader();
            var store = reader.Read(path);

            Assert.Equal(2, reader.CellWidth);
            var grid = store.GetGrid();
            // The first data row is the southern one, so it lands in row 1 and the last data row
            // lands in row 0.
            Assert.Equal(1, grid[0, 1]);
            Assert.Equal(6, grid[2, 0]);
        }

        [Fact]
        public void SurferAsciiGridWithAHeaderFieldMissingIsNotRead()
        {
            // the z range line holds one number instead of two
            var path = write("bad.grd", "DSAA\n3 2\n0 4\n0 2\n1\n1 2 3\n4 5 6\n");
            // A broken header makes Read return null; no exception is raised.
            Assert.Null(new SurferGridReader().Read(path));
        }

        [Fact]
        public void Srtm3TileIsPlacedByItsNameAndReprojectedToUtm()
        {
            // 1201 x 1201 big-endian samples of 100 m, one degree from 7E 45N
            var bytes = new byte[1201 * 1201 * 2];
            // Every odd byte is 100 and every even byte is 0, so each big-endian 16-bit sample
            // reads as 100.
            for (int i = 1; i < bytes.Length; i += 2) bytes[i] = 100;
            // The tile's south-west corner comes only from this file name.
            var path = Path.Combine(_folder, "n45e007.hgt");
            File.WriteAllBytes(path, bytes);

            var store = new Srtm3DemReader().Read(path);

            // Longitude 7.5° falls in UTM zone 32, which spans 6° to 12° east.
            Assert.Equal(32, store.UTMZone);
            Assert.Equal("N", store.UTMNS);
            var centre = global::CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(new Point(7.5, 45.5), 32, "N");
            Assert.True(store.Envelope.Contains(centre));
            // Reprojection must not mix nulls or other values into the cells it fills.
            Assert.All(values(store), v => Assert.Equal(100, v));
        }

        [Fact]
        public void Dxf3dFacesAreSampledOnTheirPlane()
        {
            // one square face rising 1 m per metre northwards
            var path = write("f.dxf", "0\nSECTION\n2\nENTITIES\n0\n3DFACE\n8\n0\n10\n0\n20\n0\n30\n10\n11\n4\n21\n0\n31\n10\n12\n4\n22\n4\n32\n14\n13\n0\n23\n4\n33\n14\n0\nENDSEC\n0\nEOF\n");
            var store = new Dxf3dFacesReader().Read(path, null, 1.0);

            Assert.Equal(new Rect(0, 0, 4, 4), store.Envelope);
            var v = values(store);
            Assert.Equal(10.5, v.First(), 6);
            Assert.Equal(13.5, v.Last(), 6);
        }

        [Fact]
        public void JsonGridTakesItsZoneFromTheFile()
        {
            // SRID 32756 is WGS 84 / UTM zone 56 south, which the reader must report as 56 and
            // "S".
            var written = new RasterStore(RasterDataTypes.Double, "levels") { Envelope = new Rect(500000, 6000000, 30, 20), SRID = 32756 };
            written.SetGrid(new double[,] { { 1.5, 4 }, { 2, 5.25 }, { 3, 6 } });
            var path = Path.Combine(_folder, "g.jsongrid");
            JsonGridWrite.Write(written, path);

            var reader = new JsonGridReader();
            // The zone is read before Read, the order used by the import command.
            reader.GetUtmZone(path, out int zone, out string ns);
            var store = reader.Read(path);

            Assert.Equal(56, zone);
            Assert.Equal("S", ns);
            Assert.Equal(3, reader.Columns);
            Assert.Equal(new Point(500000, 6000000), reader.XY0);
            Assert.Equal(new[] { 1.5, 2, 3, 4, 5.25, 6 }, values(store));
        }

        [Fact]
        public void EsriAsciiGridReadsDotDecimalsUnderACommaCulture()
        {
            var path = write("d.asc", "ncols 2\nnrows 1\nxllcorner 500000.5\nyllcorner 6000000\ncellsize 2.5\nNODATA_value -9999\n1.5 2.25\n");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so the dot decimals only parse if the
            // reader ignores the thread culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var store = new EsriAsciiGridReader().Read(path);

                // Two cells of 2.5 give a width of 5, and one row gives a height of 2.5.
                Assert.Equal(new Rect(500000.5, 6000000, 5, 2.5), store.Envelope);
                Assert.Equal(new[] { 1.5, 2.25 }, values(store));
            }
            finally
            {
                // The culture is restored even if an assertion fails, so later tests on this
                // thread parse as before.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DxfPolyfaceFaceWithAHiddenEdgeIsSampled()
        {
            // one flat triangle at 10 m whose second index is negative (hidden edge)
            var path = write("p.dxf", "0\nSECTION\n2\nENTITIES\n0\nPOLYLINE\n8\n0\n66\n1\n70\n64\n"
                + "0\nVERTEX\n8\n0\n10\n500000\n20\n6000000\n30\n10\n70\n192\n"
                + "0\nVERTEX\n8\n0\n10\n500008\n20\n6000000\n30\n10\n70\n192\n"
                + "0\nVERTEX\n8\n0\n10\n500000\n20\n6000008\n30\n10\n70\n192\n"
                + "0\nVERTEX\n8\n0\n10\n0\n20\n0\n30\n0\n70\n128\n71\n1\n72\n-2\n73\n3\n"
                + "0\nSEQEND\n8\n0\n0\nENDSEC\n0\nEOF\n");
            // Flag 64 marks a polyface mesh, and 192 marks position vertices. The 128 record is a
            // face whose 71/72/73 group codes index those vertices; a negative index marks a
            // hidden edge but still names vertex 2.
            var grid = new DxfPolyFaceMeshReader().Read(path, KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone56S"), 1.0);

            Assert.Contains(grid.Cast<double>(), v => Math.Abs(v - 10) < 1e-6);
        }

        [Fact]
        public void XyzGridWithATenthSpacingIsRead()
        {
            // A spacing of 0.1 is not exact in binary, so the reader has to group the coordinates
            // with a tolerance to find 3 columns and 2 rows.
            var path = write("t.xyz", "500000.1 6000000.1 1\n500000.2 6000000.1 2\n500000.3 6000000.1 3\n500000.1 6000000.2 4\n500000.2 6000000.2 5\n500000.3 6000000.2 6\n");
            var reader = new XyzGridReader();
            var samples = reader.Read(path);

            Assert.Equal(6, samples.Count);
            Assert.Equal(3, reader.Columns);
            Assert.Equal(2, reader.Rows);
        }

        [Fact]
        public void SurferAsciiGridWithSeveralSpacesBetweenValues()
        {
            // Repeated spaces and tabs must both act as single separators.
            var path = write("s.grd", "DSAA\n3  2\n0  4\n0  2\n1  6\n1  2  3\n4\t5\t6\n");
            var reader = new SurferGridReader();
            var grid = reader.Read(path).GetGrid();

            Assert.Equal(2, reader.Rows);
            Assert.Equal(3, grid[2, 1]);
            Assert.Equal(4, grid[0, 0]);
        }

        [Fact]
        public void SurferBinaryGridWithUnequalCellsIsResampledToSquareCells()
        {
            // 3 x 3 nodes, 2 wide and 2.5 high, the outer cell edges on the 2 m lattice
            var bytes = new MemoryStream();
            using (var w = new BinaryWriter(bytes))
            {
                // DSBB begins a Surfer binary grid; the two shorts are the column and row counts.
                w.Write(new[] { (byte)'D', (byte)'S', (byte)'B', (byte)'B' });
                w.Write((short)3);
                w.Write((short)3);
                // The x range, y range and z range as doubles: three nodes over x 1 to 5 are 2
                // apart, and over y 1.25 to 6.25 they are 2.5 apart.
                foreach (var d in new[] { 1, 5, 1.25, 6.25, 1, 9 }) w.Write(d);
                for (int i = 1; i <= 9; i++) w.Write((float)i);
            }
            var path = Path.Combine(_folder, "b.grd");
            File.WriteAllBytes(path, bytes.ToArray());

            var reader = new SurferGridReader();
            var store = reader.Read(path);

            // The unequal cells come back as square 2 m cells, and the reader's Extent matches the
            // store's envelope.
            Assert.Equal(2, store.CellWidth, 6);
            Assert.Equal(2, store.CellHeight, 6);
            Assert.Equal(store.Envelope, reader.Extent);
        }

        [Fact]
        public void DxfGriddedPointsWithoutAProjectionAreTakenAsLonLat()
        {
            // Longitude 150 begins UTM zone 56, and latitude −30 puts it in the south.
            var path = write("l.dxf", "0\nSECTION\n2\nENTITIES\n0\nPOINT\n8\n0\n10\n150\n20\n-30\n30\n1\n"
                + "0\nPOINT\n8\n0\n10\n150.0001\n20\n-30\n30\n2\n0\nENDSEC\n0\nEOF\n");
            var reader = new DxfGriddedPointsReader();
            // With no projection given, the coordinates are read as degrees and converted, so the
            // eastings fall near 210 km.
            var samples = reader.Read(path);
            reader.GetUtmZone(path, out int zone, out string ns);

            Assert.Equal(2, samples.Count);
            Assert.Equal(56, zone);
            Assert.Equal("S", ns);
            Assert.InRange(samples[0].X, 200000, 220000);
        }

        [Fact]
        public void DxfGriddedPointsWithARepeatedPointKeepTheirSpacing()
        {
            // The first point is repeated; a zero step between duplicates must not become the cell
            // width.
            var path = write("r.dxf", "0\nSECTION\n2\nENTITIES\n0\nPOINT\n8\n0\n10\n500000\n20\n6000000\n30\n1\n"
                + "0\nPOINT\n8\n0\n10\n500000\n20\n6000000\n30\n1\n"
                + "0\nPOINT\n8\n0\n10\n500002\n20\n6000000\n30\n2\n0\nENDSEC\n0\nEOF\n");
            var reader = new DxfGriddedPointsReader();
            reader.Read(path, KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone56S"));

            Assert.Equal(2, reader.CellWidth, 3);
            Assert.Equal(2, reader.Columns);
        }

        // A surface whose heights are all null (as exported without an existing surface) has no
        // complete triangle, so its envelope takes no point.
        [Fact]
        public void EzigradeSurfaceWithNoCompleteTriangleHasAnEmptyEnvelope()
        {
            // reach is a private nested type, created by reflection through its non-public
            // constructor.
            var reach = typeof(EzigradeReader).GetNestedType("reach", BindingFlags.NonPublic);
            var envelope = reach.GetMethod("ToEnvelope").Invoke(Activator.CreateInstance(reach, true), new object[] { 2.0 });

            Assert.Equal(Rect.Empty, envelope);
        }

        [Fact]
        public void UkLidarGridWithTwoRowsOnOneLineReadsBoth()
        {
            // Four values on one line fill both 2-value rows, so the third value, 3, appears in
            // the grid.
            var path = write("u.asc", "ncols 2\nnrows 2\nxllcorner 400000\nyllcorner 300000\ncellsize 2\nNODATA_value -9999\n1 2 3 4\n");
            var store = new UkLidarGridReader().Read(path);

            Assert.Contains(3.0, values(store));
        }
    }
}
