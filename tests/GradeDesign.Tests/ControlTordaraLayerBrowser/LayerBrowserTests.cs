/*
 * Builds a grower/farm folder tree in a temporary directory and writes one TORDARA file with two
 * layers made from two small rasters. Beside it goes a plain-text file under the same extension.
 * The test then reads every *.TORDARA file through TordaraLayerList.GetAllLayers and checks that
 * only the two written layers come back, in write order, with their field name and indexes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MapLib;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using Xunit;

namespace GradeDesign.Tests.ControlTordaraLayerBrowser
{
    public class LayerBrowserTests
    {
        [Fact]
        public void FarmFolderScanListsEveryLayerOfEachTordaraFileAndSkipsOthers()
        {
            // The browser scans <root>/<grower>/<farm>/TordaRaMAGE/*.TORDARA and lists each file's layers.
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var folder = Directory.CreateDirectory(Path.Combine(root, "Grower", "Farm", "TordaRaMAGE")).FullName;
            try
            {
                var rasters = new List<RasterStoreFast>();
                foreach (var value in new[] { 10.0, 12.0 })
                {
                    var raster = new RasterStoreFast(RasterDataTypes.Double, "r") { Envelope = new Rect(500000, 6000000, 4, 2), UTMZone = 56, UTMNS = "S" };
                    // Each raster holds two cells, value and value + 1, so the Existing and Design
                    // layers carry different heights.
                    raster.Grid = new double[,] { { value }, { value + 1 } };
                    rasters.Add(raster);
                }
                var layerInfos = new List<TordaraLayerInfo> { rasters[0].GetTordaraLayerInfoFromRasterStore("Existing", null), rasters[1].GetTordaraLayerInfoFromRasterStore("Design", null) };
                var document = TordaraWrite.CreateBasicTordaraDocumentInfo("Grower", "Farm", "North", "2024", "tests", null, string.Empty, layerInfos, rasters,
                    TordaraCompressionMethods.GZipStream, "TORDARA Layer", 1);
                TordaraWrite.Create(Path.Combine(folder, "north.TORDARA"), document, layerInfos, rasters);
                // This file has the TORDARA extension but is not a layer file. GetAllLayers runs
                // over it as well, and the assertions expect it to add no layers and not to throw.
                File.WriteAllText(Path.Combine(folder, "broken.TORDARA"), "not a layer file");

                var layers = Directory.GetFiles(folder, "*.TORDARA").SelectMany(TordaraLayerList.GetAllLayers).ToList();

                Assert.Equal(new[] { "Existing", "Design" }, layers.Select(l => l.LayerName));
                Assert.All(layers, l => Assert.Equal("North", l.FieldName));
                // LayerIndex is each layer's position within its file: 0 for Existing and 1 for
                // Design, as ordered in layerInfos.
                Assert.Equal(new[] { 0, 1 }, layers.Cast<TordaraLayerPreviewInfo>().Select(l => l.LayerIndex));
            }
            finally
            {
                // Deletes the whole temporary tree whether or not an assertion failed.
                Directory.Delete(root, true);
            }
        }
    }
}
