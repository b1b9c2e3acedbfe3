using System.Linq;
using OptimisationHelpers;
using Xunit;

namespace GradeDesign.Tests.LpSolver
{
    public class LpSolverTests
    {
        // 5x5 field of 1 m cells rising 0.1 m per row.
        private static Field tiltedField()
        {
            var grid = new double[5, 5];
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 5; j++)
                    grid[i, j] = 0.1 * i;
            return new Field(grid, 1, 1, -9999);
        }

        [Fact]
        public void TiltedFieldUnderSlopeLimitGetsTheLeastBalancedCut()
        {
            var field = tiltedField();
            var limits = new DesignLimits(1, 1, compactionRatio: 1);
            limits.RegionLims.Add(new RegionLimits(1, 1, dirSlopeLimitUpper: 5));

            var cutFill = new global::LpSolver.lpsolver().Optimise(field, ref limits, out bool optimal, null);

            // Each column must rise by at most 0.05 m a row; balanced about its mean the change is
            // +0.1, +0.05, 0, -0.05, -0.1, so no design cuts less than 5 * 0.15 m.
            var changes = cutFill.Cast<double>().ToArray();
            double cut = -changes.Where(c => c < 0).Sum();
            double fill = changes.Where(c => c > 0).Sum();
            Assert.True(optimal);
            Assert.Equal(0.75, cut, 6);
            Assert.Equal(cut, fill, 6);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 5; j++)
                    Assert.True(field[i + 1, j] + cutFill[i + 1, j] - field[i, j] - cutFill[i, j] <= 0.05 + 1e-9);
        }

        [Fact]
        public void ClashingCellLimitsAreReportedWithBothLimits()
        {
            var field = tiltedField();
            var limits = new DesignLimits(1, 1);
            // No more than 0.1 m of fill, yet at least 1 m above the highest ground.
            limits.RegionLims.Add(new RegionLimits(1, 1, fillLimitUpper: 0.1, heightLimitLower: 1.4));

            var ex = Assert.Throws<ConstraintClashException>(() =>
                new global::LpSolver.lpsolver().Optimise(field, ref limits, out _, null));

            Assert.Equal(ConstraintType.FillDeposit | ConstraintType.HeightLower, ex.ConstraintTypes);
        }
    }
}
