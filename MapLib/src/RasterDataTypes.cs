using System;
using System.Security.Cryptography;
using VelroRa.HelperCode.FileComponents;

namespace MapLib
    {
    /// <summary>
    /// Element type of raster cell values. Serializable stores the enum by name, so renaming a
    /// member breaks saved data.
    /// </summary>
    [Serializable]
    public enum RasterDataTypes
        {
        Boolean,
        Byte,
        SByte,
        Char,
        Decimal,
        Double,
        Single,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        ARGBByte,
        /// <summary>
        /// Whole numbers that stand for classes rather than amounts.
        /// </summary>
        Categorical,
        }
    }
