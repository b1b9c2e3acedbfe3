/*
 * Round-trips RasterStore grids through JsonGridWrite and JsonGridRead. The tests check that
 * values, null cells, envelope and UTM zone survive the trip, that a unit of feet is converted to
 * metres on reading, and that a data-index key with no colour entry does not stop the write.
 */
using System.Collections.Generic;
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
            // SRID 32756 is the EPSG code for WGS 84 / UTM zone 56 south, which is why the read
            // store reports zone 56 and "S".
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
                // The null cell is compared with the read store's own NullValue, not the value the
                // written store used.
                Assert.Equal(read.NullValue, grid[1, 0]);
                Assert.Equal(5.25, grid[1, 1]);
                Assert.Equal(6, grid[2, 1]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UnmaskedGridInFeetIsReadInMetres()
        {
            var store = new RasterStore(RasterDataTypes.Double, "levels") { Envelope = new Rect(500000, 6000000, 10, 10), SRID = 32756 };
            store.SetGrid(new double[,] { { 10 } });
            var file = Path.GetTempFileName();
            try
            {
                JsonGridWrite.Write(store, file, useMask: false);
                // The unit text is swapped from "Meters" to "ft" before parsing, so the stored 10
                // is read as feet: 10 × 0.3048 = 3.048 m.
                var read = JsonGridRead.Parse<RasterStore>(File.ReadAllText(file).Replace("\"Meters\"", "\"ft\""));

                Assert.Equal(3.048, read.GetGrid()[0, 0], 9);
            }
            finally
            {
                File.Delete(file);
            }
        }

        // Key 7 lies in no colour entry: the grid is still written, with a colour class for key 1 only.
        [Fact]
        public void DataIndexKeyOutsideTheColourTableStillWrites()
        {
            var store = new RasterStore(RasterDataTypes.Double, "classes") { Envelope = new Rect(500000, 6000000, 20, 10), SRID = 32756 };
            store.SetGrid(new double[,] { { 1 }, { 2 } });
            // The data index maps label text to the grid values 1 and 2.
            store.DataIndex = new Dictionary<string, double> { ["1"] = 1, ["7"] = 2 };
            store.ColorTableList = new List<DiscreteColorTableEntry> { new DiscreteColorTableEntry(0, 2, 255, 0, 0, 255) };
            var file = Path.GetTempFileName();
            try
            {
                JsonGridWrite.Write(store, file);

                Assert.Single(JsonGridRead.Read<RasterStore>(file).ColorTableList);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
