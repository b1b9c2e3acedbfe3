using System;
using System.Windows;
using CommonLib.HelperCode;
using ControlPlaneOfBestFit;
using MapLib;
using OptimisationHelpers;
using TopoLib;
using Xunit;

namespace GradeDesign.Tests.ControlPlaneOfBestFit
{
    public class PlaneOfBestFitTests
    {
        private const double NULL = -9999;

        [Fact]
        public void ThePlaneFittedToAKnownPlaneIsThatPlaneWithItsFallAndBearing()
        {
            // 2 m cells from (1000, 5000), [column, row] with rows southward, on the plane
            // z = 50 + 0.03 * east - 0.04 * north; one cell holds no height.
            const double pixel = 2;
            var grid = new double[8, 6];
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 6; y++)
                    grid[x, y] = 50 + 0.03 * (1000 + (x + 0.5) * pixel) - 0.04 * (5000 + 12 - (y + 0.5) * pixel);
            grid[0, 0] = NULL;

            // The editor's call and its conversion of the per-cell coefficients into the plane
            // whose fall and bearing it reports.
            double[] c = null;
            var plane = FitPlaneToGrid.GetPlaneOfBestFit(grid, ref c, NULL);
            var coefficients = new[] { c[0] / pixel * -1, c[1] / pixel, c[2] };
            var parameters = new PlaneParameters(-1 * coefficients[1], -1 * coefficients[0], 1, coefficients[2]);
            double bearing = AngleCalcs.AngleAdd(PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(parameters), 180);
            double slope = -1 * PlaneCalcs.CalculateMaximumPositivePercentSlope(parameters);

            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 6; y++)
                    Assert.Equal(grid[x, y], plane[x, y], 9);
            // 3 % east and 4 % north make a 5 % slope, falling toward the north-west at 323.13°.
            Assert.Equal(-5, slope, 9);
            Assert.Equal(360 - Math.Atan2(3, 4) * 180 / Math.PI, bearing, 9);
        }

        [Fact]
        public void OmniFitWithTheWindowsSlopeLimitsGivesABalancedDesignWithinThem()
        {
            // 1 m cells rising 2 % along the first index with a 0.1 m mound, designed with the
            // window's default Omni-Fit limits: direction slope 0 to 0.2 %, cross slope ±0.2 %.
            var grid = new double[6, 6];
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                    grid[i, j] = 10 + 0.02 * i;
            grid[2, 3] += 0.1;
            var p = new SurfaceDesignParameters();
            var env = new Rect(0, 0, 6, 6);

            // The per-part steps of PlaneOfBestFitEditor.CreateOmniFitDesign at full resolution.
            var limits = new DesignLimits(1, 1, compactionRatio: p.BalancingOmniFit.CompactionRatio,
                importExportM3: Math.Max(0, p.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0),
                exportM3: Math.Max(0, -p.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0));
            limits.RegionLims.Add(new RegionLimits(autoCellWidth: 1, autoCellHeight: 1,
                crossSlopeLimitLower: p.LimitCrossSlopeUpper ? -p.CrossSlopeUpperPerCent : null,
                crossSlopeLimitUpper: p.LimitCrossSlopeLower ? -p.CrossSlopeLowerPerCent : null,
                dirSlopeLimitLower: p.LimitDirSlopeLower ? p.DirSlopeLowerPerCent : null,
                dirSlopeLimitUpper: p.LimitDirSlopeUpper ? p.DirSlopeUpperPerCent : null));
            var rotated = RasterMorphs.RotateGrid(grid, env, p.SlopeDirection, NULL, out _);
            var cutFill = new global::LpSolver.lpsolver().Optimise(new Field(rotated, 1, 1, NULL), ref limits, out _, null,
                (progress, task) => false);

            GridHelpers.GridToCutFillRatio(cutFill, NULL, out double cut, out double fill, 0);
            Assert.True(Math.Abs(cut) > 0.1);
            Assert.Equal(Math.Abs(cut), Math.Abs(fill), 6);
            var design = (double[,])rotated.Clone();
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                    design[i, j] += cutFill[i, j];
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 6; j++)
                {
                    Assert.InRange(design[i + 1, j] - design[i, j], -1e-9, 0.002 + 1e-9);
                    Assert.InRange(design[j, i + 1] - design[j, i], -0.002 - 1e-9, 0.002 + 1e-9);
                }
        }
    }
}
