using System;
using System.Collections.Generic;
using System.Windows;
using MapLib;
using SurfaceLib;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlRegionBlending
{
    public class RegionBlendingTests
    {
        private const double NULL = -9999;

        [Fact]
        public void AStepAtTheRegionsEdgeIsBlendedAndGroundBeyondTheBlendDistanceIsKept()
        {
            // 1 m cells, 40 m square, level at 10 m with the 8 m square region (16..24) raised 0.3 m.
            var grid = new double[40, 40];
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 40; y++)
                    grid[x, y] = x >= 16 && x < 24 && y >= 16 && y < 24 ? 10.3 : 10;
            var raster = new SerializableGridLayer { Grid = grid, PixelSize = 1, Origin = new Point(0, 0), NullValue = NULL, UtmZone = 55, UtmNS = "S" }
                .ToRasterStore("Serialized Grid");
            var regionPoints = new List<Point> { new Point(16, 16), new Point(24, 16), new Point(24, 24), new Point(16, 24) };
            regionPoints.Add(regionPoints[0]);

            // The editor's computation with the window's defaults: 3 % steepest slope, 20 m blend
            // distance, kernel max(3 cells, 20 m / 10).
            double maxSlope = 3, blendDistance = 20;
            double kernelSizeInMeters = Math.Max(3 * raster.CellWidth, blendDistance / 10);
            var dist = GridHelpers.MakeProximityMapByPath((float)blendDistance, regionPoints, raster);
            var kernel = new PlanarSmoothing.SmoothingKernel(raster.CellWidth, 0, kernelSizeInMeters, kernelSizeInMeters);
            var (outcome, slope, blended) = PlanarSmoothing.KillSlopes(raster.Grid, raster.NullValue, raster.CellWidth, kernel,
                maxSlope, 1000, dist);

            Assert.Equal(BlendResult.Completed, outcome);
            Assert.True(slope <= maxSlope);
            // Across the edge the 0.3 m step now rises in steps of at most 3 cm a metre.
            for (int x = 12; x < 20; x++)
                Assert.InRange(blended[x + 1, 20] - blended[x, 20], -0.001, 0.03 + 1e-9);
            // The far corner lies more than 20 m from the region's edge.
            Assert.Equal(10, blended[0, 0]);
        }
    }
}
