namespace VelroRa.HelperCode.FileComponents
    {
    using System;
    using System.Drawing.Imaging;


    /// <summary>
    /// Defines the properties and contents of the different types of TORDARA files.
    /// </summary>
    public enum DataDerivativeTypes
        {
        // Raw data no filtering.
        Raw = 0,

        // A surface layer was created from the Raw data.
        Surfaced,

        // The Surrfaced and zoned layers are available to use.
        SurfacedAndZoned,

        // Holds an image layer, not data data.
        Imagery,

        // Holds an image layer and its Area/Pixel vales.
        Area,
        }

    /// <summary>
    /// Defines the type of file that index layers are set to.
    /// </summary>
    public enum IndexTypes
        {
        /// <summary>
        /// No color table or projection is provided.
        /// </summary>
        None,

        /// <summary>
        /// This layer contains only one index stored in this layer.
        /// </summary>
        Single,

        /// <summary>
        /// Multiple indexes are intermixed in this layer.
        /// </summary>
        Multiple,
        }

    /// <summary>
    /// How Layers can be combined to create imagery.
    /// </summary>
    public enum LayerCombinations
        {
        /// <summary>
        /// No combination was completed.
        /// </summary>
        None = 0,

        /// <summary>
        /// Three layers (Red, Green, Blue) combined before being plotted.
        /// </summary>
        RGB = 1,

        /// <summary>
        /// Three layers (Red, Green, Blue) and one (alpha for transparency), combined before being plotted.
        /// </summary>
        ARGB = 2,

        /// <summary>
        /// Subdivided layers; (Layer 1 (red), Layer2 (green), Layer3 (blue), Layer 4 (others), Layer5 (alpha)).
        /// </summary>
        Subdivide = 3,
        }

        /// <summary>
        /// Defines the compression methods used to write the PCTIL file.
        /// </summary>
        public enum TordaraCompressionMethods
            {
            /// <summary>
            /// The numeric values are written to the file, so they must stay fixed.
            /// </summary>
            None = 0,
            GZipStream = 1,
            }

        /// <summary>
        /// Stored by number like the other enums here. None is 0, and the other members take 1 to 8
        /// in the order listed.
        /// </summary>
        public enum TordaraContinuousColorTableProjections
            {
            None = 0,
            /// <summary>
            /// The 1, 2 and 3 standard deviation members have the values 1, 2 and 3, equal to their
            /// own width.
            /// </summary>
            PlusMinus1StandardDeviations = 0x1,
            PlusMinus2StandardDeviations = 0x2,
            PlusMinus3StandardDeviations = 0x3,
            PlusMinus1to99Percentile = 0x4,
            PlusMinus5to95Percentile = 0x5,
            PlusMinus10to90Percentile = 0x6,
            LogNormal = 0x7,
            SquareRoot = 0x8,
            }

        /// <summary>
        /// Defines the formats of each data layer for streaming.
        /// </summary>
        public enum TordaraDataTypes
            {
            /// <summary>
            /// layers that are stored as ASCII data, when there is no other match.
            /// </summary>
            String = 0,
            /// <summary>
            /// A byte consisting of bits.
            /// </summary>
            Bit,
            /// <summary>
            /// Each layer contains 8bit signed numbers.
            /// </summary>
            Sbyte,
            /// <summary>
            /// Each layer contains unsigned 8-bit numbers (0...255).
            /// </summary>
            Byte,
            /// <summary>
            /// Each layer contains 16bit numbers (-32,768 ... 32,767).
            /// </summary>
            Int16,
            /// <summary>
            /// Each layer contains unsigned 16bit numbers (0 ... 65535).
            /// </summary>
            Uint16,
            /// <summary>
            /// Each layer contains 32bit numbers.
            /// </summary>
            Int32,
            /// <summary>
            /// Each layer contains unsigned 32bit numbers.
            /// </summary>
            Uint32,
            /// <summary>
            /// Each layer contains 64bit numbers.
            /// </summary>
            Int64,
            /// <summary>
            /// Each layer contains unsigned 64bit numbers.
            /// </summary>
            Uint64,
            /// <summary>
            /// Each layer contains 32bit floats.
            /// </summary>
            Float,
            /// <summary>
            /// Each layer contains 64bit floats.
            /// </summary>
            Double,
            /// <summary>
            /// Set explicitly to come after Double, which is 11 by implicit counting from String =
            /// 0. Adding or reordering members above it would move the implicit values but leave
            /// these two unchanged.
            /// </summary>
            RGB24bit = 12,
            /// <summary>
            /// 32-bit pixel that also holds an alpha channel, unlike RGB24bit.
            /// </summary>
            ARGB32bit = 13,
            }
        }
