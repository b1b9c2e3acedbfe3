using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// A raster layer: a grid of cell values over a georeferenced rectangle. The grid is indexed
    /// [column, row] with row 0 along the top edge (Envelope.Y + Envelope.Height), and cells are
    /// Envelope.Width / ColumnCount wide. Cells equal to NullValue hold no data. Serialization
    /// keeps the grid and its description; statistics are worked out again.
    /// </summary>
    [Serializable]
    public class RasterStore : ISerializable
    {
        public const double DEFAULT_NULL_VALUE = double.MaxValue;

        private double[,] _grid;
        private double? _nullValue;
        private DataStatistics _zStatistics;

        public event ProgressChangedEventHandler ProgressChanged;

        public RasterStore()
        {
        }

        public RasterStore(RasterDataTypes dataType, string name)
        {
            RasterDataType = dataType;
            RasterName = name;
        }

        protected RasterStore(SerializationInfo info, StreamingContext context)
        {
            _grid = (double[,])info.GetValue(nameof(Grid), typeof(double[,]));
            _nullValue = info.GetDouble(nameof(NullValue));
            Envelope = (Rect)info.GetValue(nameof(Envelope), typeof(Rect));
            UTMZone = info.GetInt32(nameof(UTMZone));
            UTMNS = info.GetString(nameof(UTMNS));
            RasterName = info.GetString(nameof(RasterName));
            RasterDataType = (RasterDataTypes)info.GetValue(nameof(RasterDataType), typeof(RasterDataTypes));
            DataUnits = info.GetString(nameof(DataUnits));
            Comments = info.GetString(nameof(Comments));
            Description = info.GetString(nameof(Description));
            DataIndex = (Dictionary<string, double>)info.GetValue(nameof(DataIndex), typeof(Dictionary<string, double>));
            ContinuousColorTable = (ContinuousColorTables)info.GetValue(nameof(ContinuousColorTable), typeof(ContinuousColorTables));
            ColorTableList = (List<DiscreteColorTableEntry>)info.GetValue(nameof(ColorTableList), typeof(List<DiscreteColorTableEntry>));
            ZeroCutFillRange = (double?)info.GetValue(nameof(ZeroCutFillRange), typeof(double?));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(nameof(Grid), _grid);
            info.AddValue(nameof(NullValue), NullValue);
            info.AddValue(nameof(Envelope), Envelope);
            info.AddValue(nameof(UTMZone), UTMZone);
            info.AddValue(nameof(UTMNS), UTMNS);
            info.AddValue(nameof(RasterName), RasterName);
            info.AddValue(nameof(RasterDataType), RasterDataType);
            info.AddValue(nameof(DataUnits), DataUnits);
            info.AddValue(nameof(Comments), Comments);
            info.AddValue(nameof(Description), Description);
            info.AddValue(nameof(DataIndex), DataIndex);
            info.AddValue(nameof(ContinuousColorTable), ContinuousColorTable);
            info.AddValue(nameof(ColorTableList), ColorTableList);
            info.AddValue(nameof(ZeroCutFillRange), ZeroCutFillRange);
        }

        /// <summary>
        /// Unless set, DEFAULT_NULL_VALUE, or 255 for a Byte raster.
        /// </summary>
        public double NullValue
        {
            get { return _nullValue ?? (RasterDataType == RasterDataTypes.Byte ? 255 : DEFAULT_NULL_VALUE); }
            set
            {
                _nullValue = value;
                ClearCalculatedValues();
            }
        }

        public Rect Envelope { get; set; }

        public int UTMZone { get; set; } = -1;

        public string UTMNS { get; set; } = "N";

        /// <summary>
        /// EPSG code of the WGS84 UTM zone: 326zz in the north, 327zz in the south. Setting a UTM
        /// code sets UTMZone and UTMNS; other codes are ignored.
        /// </summary>
        public int SRID
        {
            get { return UTMZone > 0 ? (UTMNS == "S" ? 32700 : 32600) + UTMZone : 0; }
            set
            {
                if (value > 32600 && value <= 32660)
                {
                    UTMZone = value - 32600;
                    UTMNS = "N";
                }
                else if (value > 32700 && value <= 32760)
                {
                    UTMZone = value - 32700;
                    UTMNS = "S";
                }
            }
        }

        public string RasterName { get; set; }

        public RasterDataTypes RasterDataType { get; set; } = RasterDataTypes.Double;

        public string DataUnits { get; set; }

        public string Comments { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Names of categorical values, each mapped to the number stored in the grid.
        /// </summary>
        public Dictionary<string, double> DataIndex { get; set; } = new Dictionary<string, double>();

        public ContinuousColorTables ContinuousColorTable { get; set; }

        public List<DiscreteColorTableEntry> ColorTableList { get; set; }

        /// <summary>
        /// The on-grade band of a cut/fill raster, set with its cut/fill colour table.
        /// </summary>
        public double? ZeroCutFillRange { get; set; }

        /// <summary>
        /// The grid itself, not a copy. Changing cells in place does not refresh ZStatistics;
        /// assign the grid again or use SetGrid.
        /// </summary>
        public double[,] Grid
        {
            get { return _grid; }
            set
            {
                _grid = value;
                ClearCalculatedValues();
            }
        }

        public int ColumnCount => _grid?.GetLength(0) ?? 0;

        public int RowCount => _grid?.GetLength(1) ?? 0;

        public double CellWidth => Envelope.Width / ColumnCount;

        public double CellHeight => Envelope.Height / RowCount;

        public double CellArea => CellWidth * CellHeight;

        /// <summary>
        /// Statistics of the non-null cells, computed on first read and kept until the grid or
        /// the null value is replaced.
        /// </summary>
        public DataStatistics ZStatistics => _zStatistics ?? (_zStatistics = new DataStatistics(_grid, NullValue));

        protected virtual void ClearCalculatedValues()
        {
            _zStatistics = null;
        }

        /// <summary>
        /// A copy of the grid, so changes to it leave the raster alone.
        /// </summary>
        public double[,] GetGrid()
        {
            return _grid?.CloneGrid();
        }

        public void SetGrid(double[,] grid)
        {
            Grid = grid;
        }

        public double GetGridCellValue(int x, int y)
        {
            return _grid[x, y];
        }

        /// <summary>
        /// The value of the cell holding the point, or null outside the grid or on a null cell.
        /// </summary>
        public double? GetRasterValue(double x, double y)
        {
            return RasterMorphs.GetRasterValue(this, x, y);
        }

        public RasterStore Clone()
        {
            return CopyTo(new RasterStore(), GetGrid());
        }

        public T Clone<T>() where T : RasterStore, new()
        {
            return CopyTo(new T(), GetGrid());
        }

        /// <summary>
        /// Copies everything but the grid onto target, then gives it the grid passed.
        /// </summary>
        internal T CopyTo<T>(T target, double[,] grid) where T : RasterStore
        {
            target.NullValue = NullValue;
            target.Envelope = Envelope;
            target.UTMZone = UTMZone;
            target.UTMNS = UTMNS;
            target.RasterName = RasterName;
            target.RasterDataType = RasterDataType;
            target.DataUnits = DataUnits;
            target.Comments = Comments;
            target.Description = Description;
            target.DataIndex = DataIndex == null ? null : new Dictionary<string, double>(DataIndex);
            target.ContinuousColorTable = ContinuousColorTable;
            target.ColorTableList = ColorTableList == null ? null : new List<DiscreteColorTableEntry>(ColorTableList);
            target.ZeroCutFillRange = ZeroCutFillRange;
            target.Grid = grid;
            return target;
        }

        public RasterStoreFast ToFastRaster()
        {
            return CopyTo(new RasterStoreFast(), GetGrid());
        }

        public SerializableGridLayer ToSerializableGridLayer()
        {
            return new SerializableGridLayer
            {
                UtmNS = UTMNS,
                UtmZone = UTMZone,
                NullValue = NullValue,
                PixelSize = CellWidth,
                Origin = new Point(Envelope.X, Envelope.Y),
                Grid = GetGrid()
            };
        }

        /// <summary>
        /// A copy in which every cell whose centre falls on a null cell of the mask, or outside
        /// it, is null.
        /// </summary>
        public RasterStore MaskRaster(RasterStore mask)
        {
            var result = CopyTo(this is RasterStoreFast ? new RasterStoreFast() : new RasterStore(), GetGrid());
            var grid = result.Grid;
            for (int x = 0; x < result.ColumnCount; x++)
            {
                for (int y = 0; y < result.RowCount; y++)
                {
                    var centre = RasterMorphs.GridPoint2UTM(grid, Envelope, x, y);
                    if (mask.GetRasterValue(centre.X, centre.Y) == null)
                    {
                        grid[x, y] = NullValue;
                    }
                }
            }
            result.Grid = grid;
            return result;
        }

        /// <summary>
        /// Colours the raster as cut (below zero) and fill (above zero) with the chosen scheme;
        /// values within half of zeroRange of zero are on grade.
        /// </summary>
        public void SetContinuousColorTable(LorvaLioCutFillColorSchemesV2 cutFillColorScheme, double zeroRange)
        {
            ZeroCutFillRange = zeroRange;
            ColorTableList = null;
            ContinuousColorTable = ColorTablesLib.CreateZeroBalancedContinuousColorTable(ZStatistics, cutFillColorScheme, zeroRange);
        }

        /// <summary>
        /// Reports how many rows have been written as a percentage of RowCount.
        /// </summary>
        public void WriteProgress(int rowsWritten)
        {
            int percent = RowCount == 0 ? 100 : (int)(100L * rowsWritten / RowCount);
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percent, RasterName));
        }
    }
}
