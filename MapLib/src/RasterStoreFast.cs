using CommonLib.HelperCode;
using System;
using System.Runtime.Serialization;
using System.Windows;
using TwoDTree.Double;

namespace MapLib
{
    /// <summary>
    /// A raster held wholly in memory, with cell access by index and the lookups the surface
    /// tools run many times over.
    /// </summary>
    [Serializable]
    public class RasterStoreFast : RasterStore
    {
        private TwoDTree<double> _edgesKdTree;

        public RasterStoreFast()
        {
        }

        public RasterStoreFast(RasterDataTypes dataType, string name) : base(dataType, name)
        {
        }

        protected RasterStoreFast(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public double this[int x, int y]
        {
            get { return Grid[x, y]; }
            set
            {
                Grid[x, y] = value;
                ClearCalculatedValues();
            }
        }

        public double this[Point<int> point]
        {
            get { return this[point.X, point.Y]; }
            set { this[point.X, point.Y] = value; }
        }

        /// <summary>
        /// 2-D tree of the data-edge cells, keyed by column and row with the cell value as
        /// payload. Built on first read; set it to null to have it rebuilt.
        /// </summary>
        public TwoDTree<double> EdgesKdTree
        {
            get
            {
                if (_edgesKdTree == null && Grid != null)
                {
                    _edgesKdTree = GridHelpers.GetKdTreeFromGridEdges(Grid, ColumnCount, RowCount, NullValue);
                }
                return _edgesKdTree;
            }
            set { _edgesKdTree = value; }
        }

        protected override void ClearCalculatedValues()
        {
            base.ClearCalculatedValues();
            _edgesKdTree = null;
        }

        public new RasterStoreFast Clone()
        {
            return CopyTo(new RasterStoreFast(), GetGrid());
        }

        /// <summary>
        /// A copy with the grid passed in place of this raster's grid.
        /// </summary>
        public RasterStoreFast Clone(double[,] grid)
        {
            return CopyTo(new RasterStoreFast(), grid);
        }

        public new RasterStoreFast MaskRaster(RasterStore mask)
        {
            return (RasterStoreFast)base.MaskRaster(mask);
        }

        public RasterStoreFast DeepCopyBySerializing()
        {
            return ObjectHelper.DeepCopyBySerializing(this);
        }

        /// <summary>
        /// Bilinear elevation at the point, or null where the raster has no value.
        /// </summary>
        public double? GetElevation(double x, double y)
        {
            double value = RasterMorphs.GetRasterValueClosestQuad(Grid, Envelope, NullValue, x, y);
            return value == NullValue ? (double?)null : value;
        }

        public double? GetElevation(Point point)
        {
            return GetElevation(point.X, point.Y);
        }

        public bool IsInBounds(Point<int> point)
        {
            return GridHelpers.IsInbounds(Grid, point);
        }

        /// <summary>
        /// An all-clear mask of the grid's size, in [column, row] order, for callers to mark cells on.
        /// </summary>
        public BitArray2D MakeBitArray2D()
        {
            return new BitArray2D(ColumnCount, RowCount);
        }

        public void ApplyGridSmoothByAverage()
        {
            Grid = GridHelpers.GridSmoothingByAverage(Grid, NullValue);
        }

        public void ApplyGridSmoothByMedian()
        {
            Grid = GridHelpers.GridSmoothingByMedian(Grid, NullValue);
        }

        /// <summary>
        /// This raster plus the other, cell by cell where the other has data at the cell centre;
        /// cells that are null here stay null.
        /// </summary>
        public RasterStore OverlayRasterStoresByAddition(RasterStore other)
        {
            var result = Clone();
            var grid = result.Grid;
            for (int x = 0; x < result.ColumnCount; x++)
            {
                for (int y = 0; y < result.RowCount; y++)
                {
                    if (grid[x, y] == NullValue)
                    {
                        continue;
                    }
                    var centre = RasterMorphs.GridPoint2UTM(grid, Envelope, x, y);
                    var added = other.GetRasterValue(centre.X, centre.Y);
                    if (added.HasValue)
                    {
                        grid[x, y] += added.Value;
                    }
                }
            }
            result.Grid = grid;
            return result;
        }
    }
}
