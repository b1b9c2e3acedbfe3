namespace VelroRa.HelperCode
    {
    using System.Collections.Generic;
    using VelroRa.HelperCode.FileComponents;

    /// <summary>
    /// Bytes one cell value takes in a TORDARA data section; a Bit value is kept in a byte.
    /// </summary>
    public static class TordaraDataTypesByteSizes
        {
        public static readonly Dictionary<TordaraDataTypes, int> Sizes = new Dictionary<TordaraDataTypes, int>
            {
            { TordaraDataTypes.Bit, 1 },
            { TordaraDataTypes.Sbyte, 1 },
            { TordaraDataTypes.Byte, 1 },
            { TordaraDataTypes.Int16, 2 },
            { TordaraDataTypes.Uint16, 2 },
            { TordaraDataTypes.Int32, 4 },
            { TordaraDataTypes.Uint32, 4 },
            { TordaraDataTypes.Int64, 8 },
            { TordaraDataTypes.Uint64, 8 },
            { TordaraDataTypes.Float, 4 },
            { TordaraDataTypes.Double, 8 },
            { TordaraDataTypes.RGB24bit, 3 },
            { TordaraDataTypes.ARGB32bit, 4 },
            };
        }
    }
