namespace VelroRa.HelperCode
    {
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using MapLib;
    using VelroRa.HelperCode.FileComponents;

    /// <summary>
    /// The document section of a TORDARA file: who and what the file is for, any custom data,
    /// and the description of each layer stored in the data section.
    /// </summary>
    [Serializable]
    public class TordaraDocumentInfo
        {
        public string FormatName { get; set; }
        public int FormatVersion { get; set; }
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        public string SeasonName { get; set; }
        public string Description { get; set; }
        public string CreatedUsing { get; set; }
        public DateTime CreatedDate { get; set; }
        public TordaraCompressionMethods CompressionMethod { get; set; }
        public List<TordaraExtendedData> CustomData { get; set; } = new List<TordaraExtendedData>();
        public string CustomXml { get; set; }
        public List<TordaraLayerInfo> Layers { get; set; } = new List<TordaraLayerInfo>();
        }

    /// <summary>
    /// A named value carried with a TORDARA document.
    /// </summary>
    [Serializable]
    public class TordaraExtendedData
        {
        public string Name { get; set; }
        public string Value { get; set; }
        }

    /// <summary>
    /// One raster layer of a TORDARA file. The data section holds, from BitmaskStartByteOffset,
    /// one bit per cell in row-major order (whole UInt32 words, set for cells with data) and,
    /// from DataStartByteOffset, the values of those cells only, in DataType.
    /// </summary>
    [Serializable]
    public class TordaraLayerInfo
        {
        public string LayerName { get; set; }
        public List<string> LayerDisplayNames { get; set; } = new List<string>();
        public TordaraDataTypes DataType { get; set; }
        public DataDerivativeTypes DataDerivativeType { get; set; }
        public string DataUnits { get; set; }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public double CellSize { get; set; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public int UtmZone { get; set; }
        public string UtmNS { get; set; }
        public double NullValue { get; set; }
        public ContinuousColorTables ContinuousColorTable { get; set; }
        public List<DiscreteColorTableEntry> ColorTableList { get; set; }
        public long BitmaskStartByteOffset { get; set; }
        public long DataStartByteOffset { get; set; }
        }
    }
