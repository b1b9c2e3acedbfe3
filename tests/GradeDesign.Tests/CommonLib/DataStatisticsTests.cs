/*
 * Checks an incremental update: writing 2 into the NaN null cell at (0, 1) moves the count from 3
 * to 4, the null count from 1 to 0 and the sum from 8 to 10.
 */
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class DataStatisticsTests
    {
        [Fact]
        public void FillingANaNNullCellUpdatesCountAndSum()
        {
            var stats = new DataStatistics(new double[,] { { 1, double.NaN }, { 3, 4 } }, double.NaN);

            stats.UpdateSingleValue(0, 1, double.NaN, double.NaN, 2);

            Assert.Equal(4, stats.Count);
            Assert.Equal(0, stats.NullCount);
            Assert.Equal(10, stats.Sum);
        }
    }
}
