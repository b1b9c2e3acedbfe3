/*
 * Builds one selectable preview per layer of a TORDARA file from its XML document section alone,
 * without reading the data section. Each preview keeps the file name and layer index that
 * TordaraRead.GetRasterStoreFromTordara needs to load that layer later.
 */
namespace VelroRa.HelperCode
    {
    using System.Collections.Generic;
    using System.Linq;
    using MapLib;

    /// <summary>
    /// Lists the layers of TORDARA files.
    /// </summary>
    public static class TordaraLayerList
        {
        /// <summary>
        /// One preview per layer of the file; none when the file cannot be read.
        /// </summary>
        public static List<ILayerPreviewInfo> GetAllLayers(string fileName)
            {
            var layers = new List<ILayerPreviewInfo>();
            var document = TordaraRead.ReadTordaraDocumentInfoSection(fileName, out string errorMessage);
            // An unreadable file comes back as a null document, so the caller gets an empty list
            // and no message.
            if (document?.Layers == null)
                {
                return layers;
                }
            for (int i = 0; i < document.Layers.Count; i++)
                {
                var layer = document.Layers[i];
                // The display name is the first entry of LayerDisplayNames, or LayerName when that
                // list is null or empty.
                layers.Add(new TordaraLayerPreviewInfo
                    {
                    Filename = fileName,
                    LayerIndex = i,
                    LayerName = layer.LayerName,
                    LayerDisplayName = layer.LayerDisplayNames?.FirstOrDefault() ?? layer.LayerName,
                    GrowerName = document.GrowerName,
                    FarmName = document.FarmName,
                    FieldName = document.FieldName,
                    SeasonName = document.SeasonName,
                    PixelSize = layer.CellSize,
                    CompressionMethod = document.CompressionMethod
                    });
                }
            return layers;
            }
        }
    }
