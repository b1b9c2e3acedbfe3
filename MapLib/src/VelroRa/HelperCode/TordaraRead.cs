/*
 * Reads TORDARA files at two depths: the header alone, as raw UTF-8 text or as a
 * TordaraDocumentInfo, or one layer as a RasterStoreFast. Each path checks the magic and reads the
 * length-prefixed XML first. The layer path then reads the Int64-prefixed data section, unzips it
 * when asked, and walks the layer's bitmask and packed values from the offsets the document
 * records. Public readers catch any exception and return null with its message in errorMessage.
 */
namespace VelroRa.HelperCode
    {
    using System;
    using System.Collections;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Xml.Serialization;
    using MapLib;
    using VelroRa.HelperCode.FileComponents;

    /// <summary>
    /// Reads TORDARA files written by TordaraWrite. Failures come back as an error message, with
    /// an empty message meaning success.
    /// </summary>
    public static class TordaraRead
        {
        /// <summary>
        /// How many elements of elementSize bytes hold count bits: 100 bits need 4 UInt32s.
        /// </summary>
        public static int GetArrayLength(int count, int elementSize)
            {
            int bitsPerElement = 8 * elementSize;
            // Adding bitsPerElement - 1 before the integer division rounds up: 100 bits in 4-byte
            // elements gives (100 + 31) / 32 = 4, 96 bits gives exactly 3, and 0 bits gives 0.
            return (count + bitsPerElement - 1) / bitsPerElement;
            }

        public static string ReadTordaraDocumentInfoSectionAsString(string fileName, out string errorMessage)
            {
            try
                {
                using (var reader = new BinaryReader(File.OpenRead(fileName)))
                    {
                    errorMessage = string.Empty;
                    // The XML bytes are decoded as text without being deserialized, so the header
                    // comes back exactly as it was written.
                    return Encoding.UTF8.GetString(readDocumentBytes(reader));
                    }
                }
            catch (Exception ex)
                {
                errorMessage = ex.Message;
                return null;
                }
            }

        public static TordaraDocumentInfo ReadTordaraDocumentInfoSection(string fileName, out string errorMessage)
            {
            try
                {
                using (var reader = new BinaryReader(File.OpenRead(fileName)))
                    {
                    errorMessage = string.Empty;
                    return readDocument(reader);
                    }
                }
            catch (Exception ex)
                {
                errorMessage = ex.Message;
                return null;
                }
            }

        private static byte[] readDocumentBytes(BinaryReader reader)
            {
            // A file shorter than the magic yields fewer bytes, which also fails this comparison.
            if (!reader.ReadBytes(TordaraWrite.Magic.Length).SequenceEqual(TordaraWrite.Magic))
                {
                throw new InvalidDataException("This is not a TORDARA file.");
                }
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length check below is what detects a truncated header.
            int length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                {
                throw new InvalidDataException("The TORDARA file is cut short.");
                }
            return bytes;
            }

        private static TordaraDocumentInfo readDocument(BinaryReader reader)
            {
            // Reading the header leaves the reader just past the XML, at the data section's
            // length, which GetRasterStoreFromTordara reads next.
            using (var stream = new MemoryStream(readDocumentBytes(reader)))
                {
                return (TordaraDocumentInfo)new XmlSerializer(typeof(TordaraDocumentInfo)).Deserialize(stream);
                }
            }

        public static RasterStoreFast GetRasterStoreFromTordara(TordaraLayerPreviewInfo layerPreviewInfo, out string errorMessage)
            {
            return GetRasterStoreFromTordara(layerPreviewInfo.Filename, layerPreviewInfo.LayerIndex, layerPreviewInfo.CompressionMethod, out errorMessage);
            }

        /// <summary>
        /// The layer at layerIndex as a raster; cells without data hold the layer's null value.
        /// </summary>
        public static RasterStoreFast GetRasterStoreFromTordara(string fileName, int layerIndex, TordaraCompressionMethods compressionMethod, out string errorMessage)
            {
            try
                {
                TordaraDocumentInfo document;
                byte[] data;
                using (var reader = new BinaryReader(File.OpenRead(fileName)))
                    {
                    document = readDocument(reader);
                    long length = reader.ReadInt64();
                    // checked turns a length above int.MaxValue into an OverflowException, which
                    // the catch reports, instead of a wrapped count.
                    data = reader.ReadBytes(checked((int)length));
                    }
                // Whether to unzip follows the compressionMethod argument. Layer offsets count
                // from the start of the unzipped section, so they are applied only after this
                // step.
                if (compressionMethod == TordaraCompressionMethods.GZipStream)
                    {
                    using (var unzipped = new MemoryStream())
                        {
                        using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                            {
                            zip.CopyTo(unzipped);
                            }
                        data = unzipped.ToArray();
                        }
                    }
                var layer = document.Layers[layerIndex];
                int columns = layer.ColumnCount;
                int rows = layer.RowCount;
                // For 10 columns by 10 rows, the 100 cells need 4 words, so 16 bytes are copied
                // from BitmaskStartByteOffset.
                var words = new int[GetArrayLength(columns * rows, sizeof(uint))];
                Buffer.BlockCopy(data, checked((int)layer.BitmaskStartByteOffset), words, 0, words.Length * sizeof(uint));
                // BitArray(int[]) takes bit 0 of words[0] as its first bit, the same packing
                // writeLayer produced with CopyTo, so bit y * columns + x belongs to cell (x, y).
                var mask = new BitArray(words);
                // The grid starts filled with NullValue, so a cell whose mask bit is clear keeps
                // it.
                var grid = GridHelpers.InitializeGridWithValue(columns, rows, layer.NullValue);
                // The values are read one after another, one per set bit. The loops must visit
                // cells in the same row-major order writeLayer used, or every value lands in the
                // wrong cell.
                using (var values = new BinaryReader(new MemoryStream(data, checked((int)layer.DataStartByteOffset), data.Length - (int)layer.DataStartByteOffset)))
                    {
                    for (int y = 0; y < rows; y++)
                        {
                        for (int x = 0; x < columns; x++)
                            {
                            if (mask[y * columns + x])
                                {
                                grid[x, y] = readValue(values, layer.DataType);
                                }
                            }
                        }
                    }
                errorMessage = string.Empty;
                // The envelope is the origin plus columns * CellSize by rows * CellSize; 200
                // columns of 2.5 give a width of 500. CellSize serves for both width and height.
                return new RasterStoreFast(toRasterDataType(layer.DataType), layer.LayerName)
                    {
                    NullValue = layer.NullValue,
                    Envelope = new Rect(layer.OriginX, layer.OriginY, columns * layer.CellSize, rows * layer.CellSize),
                    UTMZone = layer.UtmZone,
                    UTMNS = layer.UtmNS,
                    DataUnits = layer.DataUnits,
                    ContinuousColorTable = layer.ContinuousColorTable,
                    ColorTableList = layer.ColorTableList,
                    Grid = grid
                    };
                }
            catch (Exception ex)
                {
                errorMessage = ex.Message;
                return null;
                }
            }

        /// <summary>
        /// Each case reads the byte count TordaraDataTypesByteSizes gives for its type and widens
        /// it to double. A Bit takes a whole byte.
        /// </summary>
        private static double readValue(BinaryReader reader, TordaraDataTypes dataType)
            {
            switch (dataType)
                {
                case TordaraDataTypes.Bit:
                case TordaraDataTypes.Byte: return reader.ReadByte();
                case TordaraDataTypes.Sbyte: return reader.ReadSByte();
                case TordaraDataTypes.Int16: return reader.ReadInt16();
                case TordaraDataTypes.Uint16: return reader.ReadUInt16();
                case TordaraDataTypes.Int32: return reader.ReadInt32();
                case TordaraDataTypes.Uint32: return reader.ReadUInt32();
                case TordaraDataTypes.Int64: return reader.ReadInt64();
                case TordaraDataTypes.Uint64: return reader.ReadUInt64();
                case TordaraDataTypes.Float: return reader.ReadSingle();
                case TordaraDataTypes.RGB24bit:
                    var rgb = reader.ReadBytes(3);
                    // The three bytes are read high to low, reversing writeValue: 0x12, 0x34, 0x56
                    // give 0x123456, which is 1193046.
                    return (rgb[0] << 16) | (rgb[1] << 8) | rgb[2];
                case TordaraDataTypes.ARGB32bit: return reader.ReadUInt32();
                default: return reader.ReadDouble();
                }
            }

        /// <summary>
        /// Both colour types become ARGBByte, and toTordaraDataType maps ARGBByte to ARGB32bit, so
        /// an RGB24bit layer that is read and written again is stored as ARGB32bit.
        /// </summary>
        private static RasterDataTypes toRasterDataType(TordaraDataTypes dataType)
            {
            switch (dataType)
                {
                case TordaraDataTypes.Bit: return RasterDataTypes.Boolean;
                case TordaraDataTypes.Sbyte: return RasterDataTypes.SByte;
                case TordaraDataTypes.Byte: return RasterDataTypes.Byte;
                case TordaraDataTypes.Int16: return RasterDataTypes.Int16;
                case TordaraDataTypes.Uint16: return RasterDataTypes.UInt16;
                case TordaraDataTypes.Int32: return RasterDataTypes.Int32;
                case TordaraDataTypes.Uint32: return RasterDataTypes.UInt32;
                case TordaraDataTypes.Int64: return RasterDataTypes.Int64;
                case TordaraDataTypes.Uint64: return RasterDataTypes.UInt64;
                case TordaraDataTypes.Float: return RasterDataTypes.Single;
                case TordaraDataTypes.RGB24bit:
                case TordaraDataTypes.ARGB32bit: return RasterDataTypes.ARGBByte;
                default: return RasterDataTypes.Double;
                }
            }
        }
    }
