/*
 * Serializes rasters into the TORDARA layout. writeLayer appends each raster's bitmask words and
 * non-null cell values to one in-memory data section and records where each starts in its
 * TordaraLayerInfo. Create then gzips that section if asked, serializes the document with the
 * filled layer infos as UTF-8 XML, and writes magic, lengths and both parts. The offsets exist
 * only after the layers are written, which is why the XML is built last. CreateSingle and the
 * helpers prepare the document and layer descriptions that Create consumes.
 */
namespace VelroRa.HelperCode
    {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Xml.Serialization;
    using MapLib;
    using VelroRa.HelperCode.FileComponents;

    /// <summary>
    /// Writes TORDARA files. A file is the magic "TORDARA1", the length (Int32) and UTF-8 XML of
    /// its TordaraDocumentInfo, then the length (Int64) and bytes of the data section, zipped as
    /// a whole when the document's compression is GZipStream. Layer offsets count from the start
    /// of the unzipped data section.
    /// </summary>
    public static class TordaraWrite
        {
        /// <summary>
        /// TordaraRead compares the first bytes of a file against these same bytes.
        /// </summary>
        internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("TORDARA1");

        public static TordaraCompressionMethods DefaultCompressionMethod => TordaraCompressionMethods.GZipStream;

        /// <summary>
        /// The season name to file data under; the current year when none is given.
        /// </summary>
        public static string TordaraGetSeason(string seasonName)
            {
            // Whitespace counts as no name, and the year comes from the local clock; "  Spring "
            // becomes "Spring".
            return string.IsNullOrWhiteSpace(seasonName) ? DateTime.Now.Year.ToString() : seasonName.Trim();
            }

        public static TordaraDocumentInfo CreateBasicTordaraDocumentInfo<T>(string growerName, string farmName, string fieldName, string seasonName,
            string createdUsing, List<TordaraExtendedData> customData, string customXml, List<TordaraLayerInfo> layerInfos, List<T> rasters,
            TordaraCompressionMethods compressionMethod, string formatName, int formatVersion) where T : RasterStore
            {
            // CreatedDate is taken from the local clock here. A null customData becomes an empty
            // list. Description is left unset, and CreateSingle fills it afterwards.
            return new TordaraDocumentInfo
                {
                FormatName = formatName,
                FormatVersion = formatVersion,
                GrowerName = growerName,
                FarmName = farmName,
                FieldName = fieldName,
                SeasonName = seasonName,
                CreatedUsing = createdUsing,
                CreatedDate = DateTime.Now,
                CompressionMethod = compressionMethod,
                CustomData = customData ?? new List<TordaraExtendedData>(),
                CustomXml = customXml,
                Layers = layerInfos
                };
            }

        /// <summary>
        /// Describes the raster as a layer; the offsets are set when the file is written.
        /// </summary>
        public static TordaraLayerInfo GetTordaraLayerInfoFromRasterStore(this RasterStore raster, string layerName, List<string> layerDisplayNames)
            {
            // Offsets stay 0 until writeLayer sets them. DataDerivativeType defaults to Surfaced,
            // and empty units become "UNKNOWN". CellSize takes CellWidth alone, and the reader
            // applies it to both axes.
            return new TordaraLayerInfo
                {
                LayerName = layerName,
                LayerDisplayNames = layerDisplayNames ?? new List<string>(),
                DataType = toTordaraDataType(raster.RasterDataType),
                DataDerivativeType = DataDerivativeTypes.Surfaced,
                DataUnits = string.IsNullOrEmpty(raster.DataUnits) ? "UNKNOWN" : raster.DataUnits,
                ColumnCount = raster.ColumnCount,
                RowCount = raster.RowCount,
                CellSize = raster.CellWidth,
                OriginX = raster.Envelope.X,
                OriginY = raster.Envelope.Y,
                UtmZone = raster.UTMZone,
                UtmNS = raster.UTMNS,
                NullValue = raster.NullValue,
                ContinuousColorTable = raster.ContinuousColorTable,
                ColorTableList = raster.ColorTableList
                };
            }

        /// <summary>
        /// One bit per cell in row-major order, set for cells with data.
        /// </summary>
        public static BitArray GetBitmaskFromRasterStore(this RasterStore raster)
            {
            // Which cells count as data is decided against the raster's NullValue. The same mask
            // chooses both the bits written and which values follow them.
            return GridHelpers.GetNonNullBitmaskFromGrid(raster.Grid, raster.NullValue);
            }

        /// <summary>
        /// Char maps to Uint16 and Categorical maps to Int32. Unlisted types fall to Double at 8
        /// bytes a cell. Nothing maps to RGB24bit here.
        /// </summary>
        private static TordaraDataTypes toTordaraDataType(RasterDataTypes rasterDataType)
            {
            switch (rasterDataType)
                {
                case RasterDataTypes.Boolean: return TordaraDataTypes.Bit;
                case RasterDataTypes.Byte: return TordaraDataTypes.Byte;
                case RasterDataTypes.SByte: return TordaraDataTypes.Sbyte;
                case RasterDataTypes.Char:
                case RasterDataTypes.UInt16: return TordaraDataTypes.Uint16;
                case RasterDataTypes.Int16: return TordaraDataTypes.Int16;
                case RasterDataTypes.Int32:
                case RasterDataTypes.Categorical: return TordaraDataTypes.Int32;
                case RasterDataTypes.UInt32: return TordaraDataTypes.Uint32;
                case RasterDataTypes.Int64: return TordaraDataTypes.Int64;
                case RasterDataTypes.UInt64: return TordaraDataTypes.Uint64;
                case RasterDataTypes.Single: return TordaraDataTypes.Float;
                case RasterDataTypes.ARGBByte: return TordaraDataTypes.ARGB32bit;
                default: return TordaraDataTypes.Double;
                }
            }

        /// <summary>
        /// Writes a file holding one raster as its only layer.
        /// </summary>
        public static void CreateSingle(string fileName, string growerName, string farmName, string fieldName, string description, string createdUsing,
            List<TordaraExtendedData> customData, string customXml, string layerName, string seasonName, List<string> layerDisplayNames, string dataUnits,
            DataDerivativeTypes dataDerivativeType, RasterStore raster, TordaraCompressionMethods compressionMethod)
            {
            // Without display names, the layer name becomes the only display name. The
            // dataDerivativeType and dataUnits passed in then replace the defaults set by
            // GetTordaraLayerInfoFromRasterStore.
            var layerInfo = raster.GetTordaraLayerInfoFromRasterStore(layerName, layerDisplayNames ?? new List<string> { layerName });
            layerInfo.DataDerivativeType = dataDerivativeType;
            layerInfo.DataUnits = string.IsNullOrEmpty(dataUnits) ? "UNKNOWN" : dataUnits;
            var layerInfos = new List<TordaraLayerInfo> { layerInfo };
            var rasters = new List<RasterStore> { raster };
            var documentInfo = CreateBasicTordaraDocumentInfo(growerName, farmName, fieldName, seasonName, createdUsing, customData, customXml,
                layerInfos, rasters, compressionMethod, "TORDARA Layer", 1);
            documentInfo.Description = description;
            // Create fills in layerInfo's offsets and row and column counts before the XML is
            // written.
            Create(fileName, documentInfo, layerInfos, rasters);
            }

        /// <summary>
        /// Writes the file, the i-th raster as the i-th layer; each layer's offsets are set to
        /// where its mask and values are written.
        /// </summary>
        public static void Create<T>(string fileName, TordaraDocumentInfo documentInfo, List<TordaraLayerInfo> layerInfos, List<T> rasters) where T : RasterStore
            {
            byte[] data;
            using (var dataStream = new MemoryStream())
                {
                var writer = new BinaryWriter(dataStream);
                // Layer infos and rasters are paired by index, so rasters needs at least
                // layerInfos.Count entries. Each layer starts where the previous one ended.
                for (int i = 0; i < layerInfos.Count; i++)
                    {
                    writeLayer(writer, layerInfos[i], rasters[i]);
                    }
                // Flushing before ToArray puts every written byte into the stream.
                writer.Flush();
                data = dataStream.ToArray();
                }
            // The whole section is zipped as one block after all offsets are known. The offsets
            // refer to unzipped bytes, so a reader must unzip before using them.
            if (documentInfo.CompressionMethod == TordaraCompressionMethods.GZipStream)
                {
                using (var zipped = new MemoryStream())
                    {
                    // The GZipStream is disposed before ToArray because closing it writes its
                    // final block. ToArray still works on the MemoryStream after it is closed.
                    using (var zip = new GZipStream(zipped, CompressionMode.Compress))
                        {
                        zip.Write(data, 0, data.Length);
                        }
                    data = zipped.ToArray();
                    }
                }
            documentInfo.Layers = layerInfos;
            byte[] document;
            using (var documentStream = new MemoryStream())
                {
                // UTF8Encoding(false) writes no byte order mark. AutoFlush pushes the text into
                // documentStream as Serialize writes, so ToArray sees all of it.
                new XmlSerializer(typeof(TordaraDocumentInfo)).Serialize(new StreamWriter(documentStream, new UTF8Encoding(false)) { AutoFlush = true }, documentInfo);
                document = documentStream.ToArray();
                }
            using (var file = new BinaryWriter(File.Create(fileName)))
                {
                file.Write(Magic);
                // The XML length is an Int32 and the data length an Int64, matching ReadInt32 and
                // ReadInt64 in TordaraRead.
                file.Write(document.Length);
                file.Write(document);
                file.Write((long)data.Length);
                file.Write(data);
                }
            }

        private static void writeLayer(BinaryWriter writer, TordaraLayerInfo layerInfo, RasterStore raster)
            {
            var grid = raster.Grid;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            var mask = raster.GetBitmaskFromRasterStore();
            layerInfo.ColumnCount = columns;
            layerInfo.RowCount = rows;
            // Offsets are positions in the unzipped section. For a first layer of 10 by 10 cells,
            // the mask starts at 0 and takes 4 words (16 bytes), so the values start at 16.
            layerInfo.BitmaskStartByteOffset = writer.BaseStream.Position;
            var words = new int[TordaraRead.GetArrayLength(columns * rows, sizeof(uint))];
            // Bits beyond the cell count in the last word stay 0, because the int array starts
            // zeroed.
            mask.CopyTo(words, 0);
            foreach (int word in words)
                {
                writer.Write(word);
                }
            layerInfo.DataStartByteOffset = writer.BaseStream.Position;
            // Only cells with a set bit get a value. With 100 cells, 37 of them set, and the Float
            // type, 148 value bytes follow the mask.
            for (int y = 0; y < rows; y++)
                {
                for (int x = 0; x < columns; x++)
                    {
                    if (mask[y * columns + x])
                        {
                        writeValue(writer, layerInfo.DataType, grid[x, y]);
                        }
                    }
                }
            }

        private static void writeValue(BinaryWriter writer, TordaraDataTypes dataType, double value)
            {
            switch (dataType)
                {
                case TordaraDataTypes.Bit:
                // Integer types are rounded with Math.Round, which rounds halves to even, before
                // the cast: 2.5 is stored as 2 and 3.5 as 4.
                case TordaraDataTypes.Byte: writer.Write((byte)Math.Round(value)); break;
                case TordaraDataTypes.Sbyte: writer.Write((sbyte)Math.Round(value)); break;
                case TordaraDataTypes.Int16: writer.Write((short)Math.Round(value)); break;
                case TordaraDataTypes.Uint16: writer.Write((ushort)Math.Round(value)); break;
                case TordaraDataTypes.Int32: writer.Write((int)Math.Round(value)); break;
                case TordaraDataTypes.Uint32: writer.Write((uint)Math.Round(value)); break;
                case TordaraDataTypes.Int64: writer.Write((long)Math.Round(value)); break;
                case TordaraDataTypes.Uint64: writer.Write((ulong)Math.Round(value)); break;
                case TordaraDataTypes.Float: writer.Write((float)value); break;
                case TordaraDataTypes.RGB24bit:
                    // The low 24 bits are written high byte first, the reverse of readValue:
                    // 0x123456 becomes 0x12, 0x34, 0x56.
                    int rgb = (int)value;
                    writer.Write((byte)(rgb >> 16));
                    writer.Write((byte)(rgb >> 8));
                    writer.Write((byte)rgb);
                    break;
                // The double is truncated to long and then to uint: 4278190080 (0xFF000000) is
                // stored as those four bytes.
                case TordaraDataTypes.ARGB32bit: writer.Write((uint)(long)value); break;
                default: writer.Write(value); break;
                }
            }
        }
    }
