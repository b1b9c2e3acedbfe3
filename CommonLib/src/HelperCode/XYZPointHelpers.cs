using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A list of points with the UTM zone they are in, as stored in a .pctxyz file (XML).
    /// </summary>
    public class PctXyzList
    {
        public List<XYZPoint> XYZPoints { get; set; } = new List<XYZPoint>();

        /// <summary>
        /// 0 when the file names no zone.
        /// </summary>
        public int UtmZone { get; set; }

        public string UtmNS { get; set; }
    }

    public static class XYZPointHelpers
    {
        /// <summary>
        /// Reads a .pctxyz file (an XML-serialized PctXyzList).
        /// </summary>
        public static PctXyzList LoadPctXyzList(string path)
        {
            var serializer = new XmlSerializer(typeof(PctXyzList));
            using (var stream = File.OpenRead(path))
            {
                return (PctXyzList)serializer.Deserialize(stream) ?? new PctXyzList();
            }
        }
    }
}
