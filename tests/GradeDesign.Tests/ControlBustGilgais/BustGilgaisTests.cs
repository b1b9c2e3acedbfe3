using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows;
using CommonLib.HelperCode;
using ControlBustGilgais;
using MapLib;
using SurfaceLib.Models;
using Xunit;

namespace GradeDesign.Tests.ControlBustGilgais
{
    public class BustGilgaisTests
    {
        // AutoDrains as BustGilgaisOnce sets it up for 1 m cells, with small minimum width and area.
        private static AutoDrains asTheBustSetsItUp(double minimumVolume) => new AutoDrains(1)
        {
            SmoothStrength = 0,
            MinDrainDistance = 0.1,
            MinDrainArea = 0.1,
            MinDrainVolumeM3 = minimumVolume,
            MinDrainSlopePercent = 0.005,
            KeepFirstDepressionFillRaster = true
        };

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

            var drains = asTheBustSetsItUp(0).BreachRaster(elevation, (_, e) => progress.Add(e.UserState as string), default);

            Assert.Contains("Breaching 2 depressions.", progress);
            Assert.Equal(2, drains.Count);
            // The bust measures its cut and fill against the surface it started from.
            Assert.Equal(grid, elevation.Grid);
        }

        // The gilgai window's compiled view binds its Minimum width, area and volume boxes to the data that
        // BustGilgaisOnce hands to AutoDrains (MinDrainDistance, MinDrainArea, MinDrainVolumeM3).
        [Fact]
        public void MinimumBoxesAreBoundToTheDataTheBustReads()
        {
            var assembly = Assembly.Load("ControlBustGilgais");
            using var resources = new ResourceReader(assembly.GetManifestResourceStream("ControlBustGilgais.g.resources"));
            var view = resources.Cast<DictionaryEntry>().Single(e => (string)e.Key == "src/windowbustgilgaiscontrols.baml");
            using var baml = new MemoryStream();
            ((Stream)view.Value).CopyTo(baml);
            var text = Encoding.UTF8.GetString(baml.ToArray());

            Assert.Contains(nameof(BustGilgaisData.MinimumGilgaiWidthMeters), text);
            Assert.Contains(nameof(BustGilgaisData.MinimumGilgaiAreaSqMeters), text);
            Assert.Contains(nameof(BustGilgaisData.MinimumGilgaiVolumeCuMeters), text);
        }

        // The drains a bust hands on are found as CalculateAutoDrains finds them (breach, then the drain paths
        // of the pits that pass the minimums); a 1 m³ minimum volume lies between the 7.0 m³ and 0.24 m³ pits.
        [Fact]
        public void MinimumVolumeLeavesOnlyTheLargerGilgaiToDrain()
        {
            var grid = new double[16, 12];
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 12; y++)
                    grid[x, y] = 20 - 0.1 * x - 0.01 * y - (x >= 2 && x <= 4 ? (y >= 1 && y <= 3 ? 1 : y >= 8 && y <= 10 ? 0.2 : 0) : 0);
            var elevation = new SerializableGridLayer { Grid = grid, PixelSize = 1, Origin = new Point(0, 0) }.ToRasterStore().ToFastRaster();
            var autoDrains = asTheBustSetsItUp(1);

            var breaches = autoDrains.BreachRaster(elevation, null, default);
            var tree = autoDrains.GetDrainPaths(autoDrains.BreachedRaster, breaches);

            Assert.Equal(2, breaches.Count);
            var drain = Assert.Single(tree.Traverse());
            Assert.Equal(new Point<int>(4, 3), drain.GridPoints.First());
        }
    }
}
