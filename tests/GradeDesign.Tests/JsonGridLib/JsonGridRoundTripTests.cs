using System.IO;
using System.Windows;
using JsonGridLib;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.JsonGridLib
{
    public class JsonGridRoundTripTests
    {
        [Fact]
        public void MaskedGridWrittenAndReadBackKeepsValuesNullsAndPlace()
        {
            var store = new RasterStore(RasterDataTypes.Double, "levels") { Envelope = new Rect(500000, 6000000, 30, 20), SRID = 32756 };
            store.SetGrid(new double[,] { { 1.5, 4 }, { store.NullValue, 5.25 }, { 3, 6 } });
            var file = Path.GetTempFileName();
            try
            {
                JsonGridWrite.Write(store, file);
                var read = JsonGridRead.Read<RasterStore>(file);

                Assert.Equal("levels", read.RasterName);
                Assert.Equal(RasterDataTypes.Double, read.RasterDataType);
                Assert.Equal(store.Envelope, read.Envelope);
                Assert.Equal(56, read.UTMZone);
                Assert.Equal("S", read.UTMNS);
                var grid = read.GetGrid();
                Assert.Equal(1.5, grid[0, 0]);
                Assert.Equal(read.NullValue, grid[1, 0]);
                Assert.Equal(5.25, grid[1, 1]);
                Assert.Equal(6, grid[2, 1]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
