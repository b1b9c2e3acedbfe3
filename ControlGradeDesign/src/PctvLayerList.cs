using System.Collections.Generic;
using System.IO;
using MapLib;
using SharpKml.Dom;
using SharpKml.Engine;
using VelroRa.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Lists the layers of a PCTV file: a KML document followed by a 16-byte hash. Each placemark
    /// is one layer, named by the placemark, in the field named by its enclosing document or
    /// folder.
    /// </summary>
    public static class PctvLayerList
    {
        private const int HASH_LENGTH = 16;

        public static List<ILayerPreviewInfo> GetAllLayers(string filename)
        {
            var layers = new List<ILayerPreviewInfo>();
            byte[] data = File.ReadAllBytes(filename);
            if (data.Length < HASH_LENGTH)
            {
                return layers;
            }

            KmlFile kmlFile;
            using (var stream = new MemoryStream(data, 0, data.Length - HASH_LENGTH, writable: false))
            {
                kmlFile = KmlFile.Load(stream);
            }
            addLayers((kmlFile.Root as Kml)?.Feature, null, filename, layers);
            return layers;
        }

        private static void addLayers(Feature feature, string fieldName, string filename, List<ILayerPreviewInfo> layers)
        {
            if (feature is Container container)
            {
                foreach (var child in container.Features)
                {
                    addLayers(child, container.Name ?? fieldName, filename, layers);
                }
            }
            else if (feature is Placemark placemark)
            {
                layers.Add(new TordaraLayerPreviewInfo
                {
                    FieldName = fieldName ?? string.Empty,
                    LayerName = placemark.Name ?? string.Empty,
                    LayerIndex = layers.Count,
                    Filename = filename
                });
            }
        }
    }
}
