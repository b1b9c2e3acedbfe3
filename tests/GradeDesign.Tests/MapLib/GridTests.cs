/*
 * Tests RasterStoreFast grids: saving through SerializableGridLayer XML in each grid string
 * format, statistics that leave out nulls and follow edits, resampling, and conversion between
 * grid and map points. The plane helper fills each cell with an exact linear surface, so every
 * expected value can be worked out from coordinates.
 */
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.MapLib
{
    public class GridTests
    {
        /// <summary>
        /// Worked example: plane(2, 3, 2) spans 6 m by 4 m from (100, 200); cell [0, 0] is centred
        /// at x = 101, y = 200 + 4 - 1 = 203, so z = 202 + 609 = 811.
        /// </summary>
        private static RasterStoreFast plane(double cellSize, int columns, int rows)
        {
            // z = 2x + 3y at each cell centre, over an envelope from (100, 200).
            var raster = new RasterStoreFast(RasterDataTypes.Double, "plane") { Envelope = new Rect(100, 200, columns * cellSize, rows * cellSize), UTMZone = 55, UTMNS = "S" };
            // The first index is the column; row 0 is the top row, because y is counted down from
            // the envelope's upper edge.
            var grid = new double[columns, rows];
            for (int x = 0; x < columns; x++)
                for (int y = 0; y < rows; y++)
                    grid[x, y] = 2 * (100 + (x + 0.5) * cellSize) + 3 * (200 + rows * cellSize - (y + 0.5) * cellSize);
            raster.Grid = grid;
            return raster;
        }

        [Theory]
        [InlineData(SerializableGridLayer.GridStringFormats.Encoded)]
        [InlineData(SerializableGridLayer.GridStringFormats.Compact)]
        [InlineData(SerializableGridLayer.GridStringFormats.Expanded)]
        public void GridSavedAsLayerAndReadBackKeepsValuesExtentAndNulls(SerializableGridLayer.GridStringFormats format)
        {
            var raster = plane(2, 3, 2);
            // A null cell is set before saving, so every string format has to carry nulls.
            raster[1, 0] = raster.NullValue;
            var layer = raster.ToSerializableGridLayer();
            layer.GridStringFormat = format;

            var serializer = new XmlSerializer(typeof(SerializableGridLayer));
            var text = new StringWriter();
            serializer.Serialize(text, layer);
            var read = ((SerializableGridLayer)serializer.Deserialize(new StringReader(text.ToString()))).ToRasterStore("read");

            Assert.Equal(raster.Envelope, read.Envelope);
            Assert.Equal(55, read.UTMZone);
            Assert.Equal("S", read.UTMNS);
            Assert.Equal(read.NullValue, read[1, 0]);
            // Values are compared only to two decimal places, not exactly.
            Assert.Equal(raster[2, 1], read[2, 1], 2);
            Assert.Equal(raster[0, 0], read[0, 0], 2);
        }

        [Fact]
        public void StatisticsLeaveOutNullsAndFollowCellChanges()
        {
            // A 3 m by 2 m envelope over 3 columns and 2 rows gives the 1 m² cell area checked
            // below.
            var raster = new RasterStoreFast { Envelope = new Rect(0, 0, 3, 2) };
            raster.Grid = new double[,] { { 1, 2 }, { raster.NullValue, 3 }, { 4, 5 } };

            // Five of the six cells hold values; their mean is (1 + 2 + 3 + 4 + 5) / 5 = 3.
            Assert.Equal(5, raster.ZStatistics.Count);
            Assert.Equal(1, raster.ZStatistics.NullCount);
            Assert.Equal(1, raster.ZStatistics.Minimum);
            Assert.Equal(5, raster.ZStatistics.Maximum);
            Assert.Equal(3, raster.ZStatistics.Mean, 9);
            Assert.Equal(1, raster.CellArea);

            // Filling the null cell through the indexer updates ZStatistics with no separate
            // recalculation call: the count becomes 6 and the maximum becomes 10.
            raster[1, 0] = 10;
            Assert.Equal(6, raster.ZStatistics.Count);
            Assert.Equal(10, raster.ZStatistics.Maximum);
        }

        [Fact]
        public void ResampledPlaneGivesPlaneValuesAndNullCellsGiveNull()
        {
            var raster = plane(1, 4, 4);
            // Halving 1 m cells over a 4 m width gives 8 columns on the same envelope.
            var fine = RasterMorphs.ResampleRasterStore(raster, 0.5);

            Assert.Equal(8, fine.ColumnCount);
            Assert.Equal(raster.Envelope, fine.Envelope);
            // The plane's value there is 202.6 + 606.6 = 809.2, and the resampled grid must match
            // it to nine places.
            Assert.Equal(2 * 101.3 + 3 * 202.2, fine.GetRasterValueClosestQuad(new Point(101.3, 202.2)), 9);

            // Cell [2, 1] of plane(1, 4, 4) is centred at (102.5, 202.5), so a lookup at that
            // point lands on the null cell.
            raster[2, 1] = raster.NullValue;
            Assert.Equal(raster.NullValue, raster.GetRasterValueClosestQuad(new Point(102.5, 202.5)));
            // (102.2, 202.9) lies inside that same cell, and converting to a grid point and back
            // returns the cell centre.
            Assert.Equal(new Point(102.5, 202.5), raster.GridPoint2UTM(raster.UTM2GridPoint(new Point(102.2, 202.9))));
        }
    }
}
