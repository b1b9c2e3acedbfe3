/*
 * Writes one raster into a Tordara file with GZip compression, then lists the file's layers and
 * reads the raster back. The test checks the field name, pixel size, envelope, units, zone and
 * every cell, nulls included.
 */
using System.IO;
using System.Windows;
using MapLib;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using Xunit;

namespace GradeDesign.Tests.MapLib
{
    public class TordaraTests
    {
        [Fact]
        public void LayerWrittenToTordaraFileIsListedAndReadBack()
        {
            // A 6 m by 4 m envelope over 3 by 2 cells gives the 2 m pixel size the listing
            // reports.
            var raster = new RasterStoreFast(RasterDataTypes.Double, "Elevation") { Envelope = new Rect(500000, 6000000, 6, 4), UTMZone = 56, UTMNS = "S" };
            raster.Grid = new double[,] { { 10.25, raster.NullValue }, { 11.5, 12.125 }, { raster.NullValue, 13 } };
            var file = Path.GetTempFileName();
            try
            {
                TordaraWrite.CreateSingle(file, "Grower", "Farm", "Field", "test", "tests", null, string.Empty, "Elevation", "2024", null,
                    "METERS", DataDerivativeTypes.Surfaced, raster, TordaraCompressionMethods.GZipStream);

                var layers = TordaraLayerList.GetAllLayers(file);
                Assert.Single(layers);
                Assert.Equal("Field", layers[0].FieldName);
                Assert.Equal(2, layers[0].PixelSize);

                // The listed layer is cast to TordaraLayerPreviewInfo to read its raster; a
                // successful read leaves the error text empty.
                var read = TordaraRead.GetRasterStoreFromTordara((TordaraLayerPreviewInfo)layers[0], out string error);
                Assert.Equal(string.Empty, error);
                Assert.Equal(raster.Envelope, read.Envelope);
                Assert.Equal("METERS", read.DataUnits);
                Assert.Equal(56, read.UTMZone);
                // The whole grid is compared cell by cell, so the null cells must come back
                // holding the same NullValue.
                Assert.Equal(raster.Grid, read.Grid);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
