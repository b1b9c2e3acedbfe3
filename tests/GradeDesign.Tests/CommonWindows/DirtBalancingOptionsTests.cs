/*
 * Checks DirtBalancingOptions in three ways: a vertical shift applied to a design grid, the sign
 * and compaction scaling of an import/export volume, and that a clone keeps its mode.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonWindows
{
    public class DirtBalancingOptionsTests
    {
        [Fact]
        public void VerticalShiftRaisesDesignCellsButNotNullCells()
        {
            const double nullValue = -9999;
            var options = new DirtBalancingOptions(DirtBalancing.VerticalShift) { VerticalShiftMeters = 0.5 };
            var original = new double[,] { { 10, 11 }, { 12, 13 } };
            var design = new double[,] { { 10, nullValue }, { 12, 14 } };

            // Each design cell gains the 0.5 m shift, except cells holding the null value -9999,
            // which stay unchanged.
            var result = options.BalanceGrid(original, ref design, nullValue, 1.0);

            Assert.Equal(new double[,] { { 10.5, nullValue }, { 12.5, 14.5 } }, result);
        }

        [Fact]
        public void CompactedExportIsStoredScaledAndReadBackUnscaled()
        {
            var options = new DirtBalancingOptions(DirtBalancing.VerticalShift) { CompactionRatio = 1.25, ImportExportCompacted = true };

            // A negative effective volume means export. With compaction on, ExportCubicMeters
            // stores 50 × 1.25 = 62.5, while the effective value still reads back as -50.
            options.ImportExportCubicMetersEffective = -50;

            Assert.False(options.IsVerticallyShifted);
            Assert.True(options.IsExporting);
            Assert.True(options.IsCompactionRatioSelected);
            Assert.Equal(62.5, options.ExportCubicMeters, 9);
            Assert.Equal(-50, options.ImportExportCubicMetersEffective.Value, 9);
        }

        [Fact]
        public void CloneKeepsTheDepthOffsetMode()
        {
            var options = new DirtBalancingOptions(DirtBalancing.DepthOffset);

            var clone = options.Clone();

            Assert.True(clone.IsDepthOffset);
        }
    }
}
