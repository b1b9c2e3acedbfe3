using System.Collections.Generic;

namespace ControlGradeDesign
{
    /// <summary>
    /// The GeoKeyDirectoryTag record (34735) of a LAS file: its header and its keys.
    /// </summary>
    public class LasGeoKeys
    {
        public ushort key_id;
        public ushort tiff_tag_location;
        public ushort count;
        public ushort value_offset;
        public List<LasGeoKey> Keys { get; } = new List<LasGeoKey>();
        /// <summary>Record 34736: the doubles that keys with tag location 34736 index into.</summary>
        public double[] GeoDoubleParamsTag;
        /// <summary>Record 34737: the ASCII strings that keys with tag location 34737 point into.</summary>
        public string GeoAsciiParamsTag;

        /// <summary>
        /// The GeoTIFF name of a key (KeyCode), or its number when it has none.
        /// </summary>
        public static string GetKeyName(ushort keyId)
        {
            return ((KeyCode)keyId).ToString();
        }
    }

    /// <summary>
    /// One GeoTIFF key entry: where its value is kept (0: in wValue_Offset itself), how many values
    /// and their offset.
    /// </summary>
    public class LasGeoKey
    {
        public ushort wKeyID;
        public ushort wTIFFTagLocation;
        public ushort wCount;
        public ushort wValue_Offset;
    }
}
