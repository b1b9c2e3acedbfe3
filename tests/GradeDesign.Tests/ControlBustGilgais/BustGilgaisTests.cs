using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MapLib;
using SurfaceLib.Models;
using Xunit;

namespace GradeDesign.Tests.ControlBustGilgais
{
    public class BustGilgaisTests
    {
        // The breaching that a gilgai bust's drains start from (AutoDrains as BustGilgaisOnce sets it up with
        // the layer's defaults; CalculateAutoDrains, which shows a message box when nothing is found, cannot
        // run under Mono), on a plane falling to the east with two separate 3 × 3 pits; the surface's null
        // value is left as it is.
        [Fact]
        public void TwoGilgaisAreFoundAndBreached()
        {
            var grid = new double[14, 7];
            for (int x = 0; x < 14; x++)
                for (int y = 0; y < 7; y++)
                    grid[x, y] = 20 - 0.1 * x - 0.01 * y - (y >= 2 && y <= 4 && (x >= 2 && x <= 4 || x >= 8 && x <= 10) ? 1 : 0);
            var elevation = new SerializableGridLayer { Grid = (double[,])grid.Clone(), PixelSize = 1, Origin = new Point(0, 0) }.ToRasterStore().ToFastRaster();
            var progress = new List<string>();

            var drains = new AutoDrains(elevation.CellWidth)
            {
                SmoothStrength = 0,
                MinDrainDistance = 0.1,
                MinDrainArea = 0.1,
                MinDrainVolumeM3 = 0,
                MinDrainSlopePercent = 0.005,
                KeepFirstDepressionFillRaster = true
            }.BreachRaster(elevation, (_, e) => progress.Add(e.UserState as string), default);

            Assert.Contains("Breaching 2 depressions.", progress);
            Assert.Equal(2, drains.Count);
            // The bust measures its cut and fill against the surface it started from.
            Assert.Equal(grid, elevation.Grid);
        }
    }
}
