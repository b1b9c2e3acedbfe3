using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using SurfaceLib;
using SurfaceLib.HelperCode;
using SurfaceLib.Models;
using TwoDTree.Double;
using Xunit;

namespace GradeDesign.Tests.SurfaceLib
{
    public class SurfaceLibTests
    {
        private const double NULL = -9999;

        // Grid [column, row], row 0 along the top of an envelope starting at the origin.
        private static RasterStoreFast raster(double[,] grid, double cellSize = 1)
        {
            return new RasterStoreFast
            {
                NullValue = NULL,
                Envelope = new Rect(0, 0, grid.GetLength(0) * cellSize, grid.GetLength(1) * cellSize),
                Grid = grid
            };
        }

        private static double[,] grid(int columns, int rows, Func<int, int, double> z)
        {
            var g = new double[columns, rows];
            for (int x = 0; x < columns; x++)
                for (int y = 0; y < rows; y++)
                    g[x, y] = z(x, y);
            return g;
        }

        [Fact]
        public void APitIsFilledToItsSpillHeight()
        {
            // Rim at 10 and inner ring at 9, the pit at 4 drains over a pass at 7 to an outlet at 6.
            var g = grid(5, 5, (x, y) => x == 0 || y == 0 || x == 4 || y == 4 ? 10 : 9);
            g[0, 2] = 6;
            g[1, 2] = 7;
            g[2, 2] = 4;

            var (filled, volume) = DepressionFiller.FillDepressionsReturnFill(raster(g));

            Assert.Equal(3, volume, 9);
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    Assert.Equal(x == 2 && y == 2 ? 7 : g[x, y], filled[x, y]);
        }

        [Fact]
        public void AGridWithoutPitsIsLeftAsItIs()
        {
            var g = grid(6, 4, (x, y) => x + 2 * y);
            g[5, 0] = NULL;

            var filled = raster(g).FillDepressions();

            Assert.Equal(g, filled.Grid);
        }

        [Fact]
        public void FlowOnATiltedPlaneCollectsAtTheLowEdge()
        {
            // 2 m cells falling 1 m a row towards the bottom row.
            var acc = AccumulatedFlow.Accumulate(raster(grid(4, 5, (x, y) => 5 - y), 2));

            for (int x = 0; x < 4; x++)
            {
                Assert.Equal(4.0, acc[x, 0]);
                Assert.Equal(5 * 4.0, acc[x, 4]);
            }
        }

        [Fact]
        public void AForcedPathCarriesWhatReachesItToItsEnd()
        {
            // The same plane with a path along row 2 (y = 5 m) from west to east.
            var surface = raster(grid(4, 5, (x, y) => 5 - y), 2);
            var origin = new AccumulationOrigin<string>("bank", true, new List<Point> { new Point(1, 5), new Point(7, 5) });

            var acc = AccumulatedFlow.AccumulateWithForcedFlowPaths(surface, new[] { origin });

            // Each path cell takes the three cells of its column above and below it on the path.
            Assert.Equal(12, origin.AccumulatedAreas.GetAreaAt(0), 9);
            Assert.Equal(30, origin.AccumulatedAreas.GetAreaAt(3), 9);
            Assert.Equal(48, origin.AccumulatedAreas.GetAreaAt(6), 9);
            Assert.Equal(2 * 4.0, acc[0, 4]);
            Assert.Equal(48 + 2 * 4.0, acc[3, 4]);
        }

        [Fact]
        public void ASurfaceFromScatteredPointsOfAPlaneReproducesThePlane()
        {
            double plane(double x, double y) => 2 + 0.1 * x - 0.05 * y;
            var tree = new TwoDTree<List<double>>();
            var random = new Random(1);
            for (int i = 0; i < 200; i++)
            {
                double x = random.NextDouble() * 40, y = random.NextDouble() * 40;
                tree.Insert(x, y, new List<double> { plane(x, y) });
            }
            // 2 m cells over the middle of the points.
            var surface = raster(grid(10, 10, (x, y) => NULL), 2);
            surface.Envelope = new Rect(10, 10, 20, 20);

            new SurfaceCreation().applySurfacingAlgorithms(SurfaceMethod.NearestThree, new List<RasterStoreFast> { surface }, 10, 10, tree);

            for (int x = 0; x < 10; x++)
                for (int y = 0; y < 10; y++)
                    Assert.Equal(plane(11 + 2 * x, 29 - 2 * y), surface[x, y], 9);
        }

        [Fact]
        public void AClumpWhoseWalkLoopsIsSkippedAndTheOthersStillDrain()
        {
            // A plane falling east with a pit at (2, 2): the walk from the pit comes back to it.
            var g = grid(7, 5, (x, y) => 20 - 0.1 * x - 0.01 * y);
            g[2, 2] -= 1;
            var surface = new SerializableGridLayer { Grid = g, PixelSize = 1, Origin = new Point(0, 0) }.ToRasterStore().ToFastRaster();
            AutoDrains.Breach<int> clump(int x, int y) => new AutoDrains.Breach<int> { Line = new List<Point<int>> { new Point<int>(x, y) }, ClumpPixels = 10, ClumpVolume = 10 };
            var autoDrains = new AutoDrains(1) { MinDrainDistance = 0.1, MinDrainArea = 0.1, MinDrainVolumeM3 = 0 };

            var tree = autoDrains.GetDrainPaths(surface, new[] { clump(2, 2), clump(4, 2) });

            Assert.Equal(new Point<int>(4, 2), Assert.Single(tree.Traverse()).GridPoints.First());
        }

        [Fact]
        public void ContoursOfAConeAreClosedRingsAtTheirHeights()
        {
            // Height 10 at the centre cell of 21 x 21, falling 1 a cell; points are cell corners.
            var cone = grid(21, 21, (x, y) => 10 - Math.Sqrt((x - 10) * (x - 10) + (y - 10) * (y - 10)));
            double height(Point p) => 10 - (p - new Point(10.5, 10.5)).Length;

            var contours = ElevationGridToContours.CreateVectorContours(cone, NULL, new List<double> { 3, 6 });

            Assert.Equal(2, contours.Count);
            var levels = new[] { 3.0, 6.0 };
            foreach (var (contour, level) in contours.OrderBy(c => c.Item1).Zip(levels, (c, l) => (c, l)))
            {
                var ring = contour.Item2;
                Assert.All(ring, p => Assert.InRange(height(p), level - 1, level + 1));
                Assert.True((ring.Last() - ring.First()).Length <= 1);
                // It goes all the way round the top.
                var sectors = ring.Select(p => (int)Math.Floor((Math.Atan2(p.Y - 10.5, p.X - 10.5) + Math.PI) / (Math.PI / 4)) % 8).Distinct();
                Assert.Equal(8, sectors.Count());
            }
        }

        [Fact]
        public void ContoursOfDifferentLevelsMeetingAtAPointStaySeparate()
        {
            // West half at 0, north-east quarter at 5, south-east quarter at 10.
            var g = grid(6, 6, (x, y) => x < 3 ? 0 : y < 3 ? 5 : 10);

            var contours = ElevationGridToContours.CreateVectorContours(g, NULL, new List<double> { 2.5, 7.5 });

            var lines = contours.OrderBy(c => c.Item1).Select(c => (c.Item1, c.Item2.First(), c.Item2.Last()));
            Assert.Equal(new[] { (2.5, new Point(3, 0), new Point(3, 3)), (5.0, new Point(3, 3), new Point(3, 6)), (7.5, new Point(6, 3), new Point(3, 3)) }, lines);
        }

        [Fact]
        public void SurplusCutIsAllHauledWhenAnExcessLocationIsGiven()
        {
            // 2 m3 of cut, 1 m3 of fill at a ratio of 1: the extra 1 m3 goes to the excess cell.
            var trips = Haul.EstimateSPHauls(raster(new double[,] { { -2 }, { 0 }, { 1 } }), new Point(1.5, 0.5), 1);

            Assert.Equal(2, trips.Sum(t => t.Volume), 9);
        }
    }
}
