/*
 * Holds one named area's source and output elevation rasters together with its earthworks settings
 * and result strings, and raises PropertyChanged so bound views refresh. Derived values are cached
 * lazily: the outline hull, the serializable copy of the source raster and the count of over-deep
 * cut cells. Each cache is cleared when the inputs it depends on are replaced. XML serialization
 * carries the source raster only through SerializableSourceRaster, because the raster properties
 * themselves are XmlIgnore. The difference raster is output minus source and is rebuilt on every
 * call, then used both for display colouring and for the cut-depth count.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;
using System.Collections.Generic;
using CommonLib.HelperCode;

namespace MapLib
{
    public class Region : INotifyPropertyChanged, IComparable
    {
        private string _name;
        private RasterStore _sourceRaster;
        private SerializableGridLayer _serializableSourceRaster;
        private RasterStore _outputRaster;
        private List<Point> _outline;
        private double? _outputCutFillRatio;
        private double _importVolume;
        private string _earthWorksStats;
        private string _bestFitStats;
        private string _multiFitStats;

        private PlaneOfBestFitParameters _bestFitParameters = new PlaneOfBestFitParameters();
        private ConstrainedSlopeVariables _slopeVariables = new ConstrainedSlopeVariables();
        private double _cutFillRatio = 1.0D;
        private double _maxCutDepth = 1.0D;
        private int _pixelsGreaterThanMaxCutDepth = int.MaxValue;
        private Point _pointA;
        private Point _pointB;

        private int _splitStep;
        private Point _splitSourceCenter;
        
        #region Events and Properties
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no name is given, CallerMemberName fills propName with the calling property's name.
        /// Extra names raise further events in the order given. Callers that list names explicitly,
        /// as SourceRaster does, place the first one into propName.
        /// </summary>
        private void onPropertyChanged([CallerMemberName]string propName = null, params string[] propNames)
        {
            IEnumerable<string> names = new List<string>(){propName}.Concat(propNames);
            foreach (string name in names)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                onPropertyChanged();
            }
        }

        [XmlIgnore]
        public RasterStore SourceRaster
        {
            get { return _sourceRaster; }
            set
            {
                // Reference equality means assigning the same instance resets nothing. A new
                // instance drops the outline, the serializable copy and the pixel count, and each
                // of these is rebuilt on its next read.
                if (ReferenceEquals(_sourceRaster, value)) return;
                _sourceRaster = value;
                _outline = null;
                _serializableSourceRaster = null;
                _pixelsGreaterThanMaxCutDepth = int.MaxValue;
                onPropertyChanged(nameof(SourceRaster), nameof(SerializableSourceRaster), nameof(Outline), nameof(PixelsGreaterThanMaxCutDepth));
            }
        }

        public SerializableGridLayer SerializableSourceRaster
        {
            get
            {
                // Built on the first read after the source changes, with the grid written in the
                // encoded string format. Because SourceRaster's setter clears this field, the copy
                // always describes the current raster.
                if (_serializableSourceRaster == null && _sourceRaster != null)
                    _serializableSourceRaster = new SerializableGridLayer
                    {
                        UtmNS = _sourceRaster.UTMNS,
                        UtmZone = _sourceRaster.UTMZone,
                        NullValue = _sourceRaster.NullValue,
                        PixelSize = _sourceRaster.CellWidth,
                        Origin = new Point(_sourceRaster.Envelope.X, _sourceRaster.Envelope.Y),
                        Grid = _sourceRaster.GetGrid(),
                        GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded
                    };

                return _serializableSourceRaster;
            }
            set
            {
                if (_serializableSourceRaster == value) return;
                // Assigning SourceRaster below clears this field again, so the getter rebuilds the
                // copy from the converted raster rather than returning the deserialized object.
                _serializableSourceRaster = value;
                if (_serializableSourceRaster != null)
                {
                    SourceRaster =
                        SerializableGridLayerHelpers.ToRasterStore(_serializableSourceRaster, "Serialized Grid");
                }
                else
                {
                    SourceRaster = null;
                }
            }
        }

        [XmlIgnore]
        public RasterStore OutputRaster
        {
            get { return _outputRaster; }
            set
            {
                if (ReferenceEquals(_outputRaster, value)) return;
                _outputRaster = value;
                // Only the pixel count depends on the output raster, so the outline and the
                // serializable copy are left alone.
                _pixelsGreaterThanMaxCutDepth = int.MaxValue;
                onPropertyChanged(nameof(OutputRaster), nameof(PixelsGreaterThanMaxCutDepth));
            }
        }

        public RasterStore DifferenceRaster(LorvaLioCutFillColorSchemes cutFillColorScheme =
                                                LorvaLioCutFillColorSchemes.Default)
        {
            // Output is passed first, so each cell is output minus source and a negative value
            // means cut. Both rasters must be set, because createDifferenceMap reads from both.
            return createDifferenceMap(OutputRaster, SourceRaster, cutFillColorScheme);
        }

        [XmlIgnore]
        public List<Point> Outline
        {
            get
            {
                // The outline is the convex hull of the non-null cells in world coordinates, taken
                // from the raster envelope. Without a source raster it returns null and caches
                // nothing.
                if (_outline == null)
                {
                    if (_sourceRaster == null)
                        return null;
                    double[,] grid = _sourceRaster.GetGrid();
                    _outline = GridHelpers.GetGridNonNullConvexHull(grid, _sourceRaster.Envelope,
                        _sourceRaster.NullValue);
                    // Repeating the first point closes the ring, so a hull of n points becomes
                    // n+1. Indexing [0] requires the hull to contain at least one point.
                    _outline.Add(_outline[0]);
                }
                return _outline;
            }
        }

        public PlaneOfBestFitParameters BestFitParameters
        {
            get { return _bestFitParameters; }
            set
            {
                if (ReferenceEquals(_bestFitParameters, value)) return;
                _bestFitParameters = value;
                onPropertyChanged();
            }
        }

        public ConstrainedSlopeVariables SlopeVariables
        {
            get { return _slopeVariables; }
            set
            {
                if (ReferenceEquals(_slopeVariables, value)) return;
                _slopeVariables = value;
                onPropertyChanged();
            }
        }

        [XmlIgnore]
        public double? OutputCutFillRatio
        {
            get { return _outputCutFillRatio; }
            set
            {
                if (_outputCutFillRatio == value) return;
                _outputCutFillRatio = value;
                onPropertyChanged();
            }
        }

        public double CutFillRatio
        {
            get { return _cutFillRatio; }
            set
            {
                if (_cutFillRatio == value) return;
                _cutFillRatio = value;
                onPropertyChanged();
            }
        }

        public double MaxCutDepth
        {
            get { return _maxCutDepth; }
            set
            {
                if (_maxCutDepth == value) return;
                _maxCutDepth = value;
                // A new depth threshold changes which cells count, so the cached count is reset.
                _pixelsGreaterThanMaxCutDepth = int.MaxValue;
                onPropertyChanged(nameof(MaxCutDepth), nameof(PixelsGreaterThanMaxCutDepth));
            }
        }

        public double ImportVolume
        {
            get { return _importVolume; }
            set
            {
                if (_importVolume == value) return;
                _importVolume = value;
                onPropertyChanged();
            }
        }

        public string EarthWorksStats
        {
            get { return _earthWorksStats; }
            set
            {
                if (_earthWorksStats == value) return;
                _earthWorksStats = value;
                onPropertyChanged();
            }
        }
        
        public string BestFitStats
        {
            get { return _bestFitStats; }
            set
            {
                if (_bestFitStats == value) return;
                _bestFitStats = value;
                onPropertyChanged();
            }
        }
        
        public string MultiFitStats
        {
            get { return _multiFitStats; }
            set
            {
                if (_multiFitStats == value) return;
                _multiFitStats = value;
                onPropertyChanged();
            }
        }

        [XmlIgnore]
        public int PixelsGreaterThanMaxCutDepth
        {
            get
            {
                // int.MaxValue marks the count as not yet computed; replacing SourceRaster or
                // OutputRaster, or changing MaxCutDepth, resets it to that value.
                if (_pixelsGreaterThanMaxCutDepth == int.MaxValue)
                    _pixelsGreaterThanMaxCutDepth = countPixelsGreaterThanMaxCutDepth(
                        DifferenceRaster(), MaxCutDepth);

                return _pixelsGreaterThanMaxCutDepth;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Any argument that is not a Region, including null, throws NotImplementedException.
        /// Otherwise the names are compared with the culture-sensitive string.CompareTo.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is Region))
                throw new NotImplementedException();

            return obj == null ? 0 : Name.CompareTo(((Region)obj).Name);
        }

        public Point PointA
        {
            get { return _pointA; }
            // Unlike the other setters, this one has no equality check and raises PropertyChanged
            // on every assignment, even with an unchanged value.
            set
            {
                _pointA = value;
                onPropertyChanged();
            }
        }

        public Point PointB
        {
            get { return _pointB; }
            set
            {
                _pointB = value;
                onPropertyChanged();
            }
        }

        public int SplitStep
        {
            get { return _splitStep; }
            set
            {
                _splitStep = value;
                onPropertyChanged();
            }
        }

        public Point SplitSourceCenter
        {
            get { return _splitSourceCenter; }
            set
            {
                _splitSourceCenter = value;
                onPropertyChanged();
            }
        }

        #endregion
        
        #region Static Methods

        /// <summary>
        /// Clones the first raster's layout with no grid, then takes the second raster's cells
        /// inside the first raster's envelope so both grids line up cell by cell. Null cells of the
        /// first raster stay null. Example: an output of 102.5 over a source of 103.0 gives -0.5, a
        /// cut of 0.5.
        /// </summary>
        private static RasterStore createDifferenceMap(RasterStore rasterStore1, RasterStore rasterStore2,
            LorvaLioCutFillColorSchemes cutFillColorScheme =
                LorvaLioCutFillColorSchemes.Default)
        {
            RasterStore t = RasterMorphs.Clone(rasterStore1, (double[,])null);
            double[,] grid1 = rasterStore1.GetGrid();
            double[,] grid2 = GridHelpers.GetGridSubset(rasterStore2, rasterStore1.Envelope);
            double[,] newGrid = new double[grid1.GetLength(0), grid2.GetLength(1)];
            int cols = grid1.GetLength(0);
            int rows = grid1.GetLength(1);
            double nullValue = t.NullValue;
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    newGrid[i, j] = grid1[i, j] != nullValue ? grid1[i, j] - grid2[i, j] : nullValue;
                }
            }
            t.SetGrid(newGrid);
            DataStatistics stats = t.ZStatistics;
            // The larger absolute extreme sets a symmetric range. Minimum -3 and maximum 2 give 3,
            // so zero sits at the centre of the default table.
            double max = Math.Abs(stats.Maximum);
            max = Math.Max(max, Math.Abs(stats.Minimum));
            switch (cutFillColorScheme)
            {
                case LorvaLioCutFillColorSchemes.Default:
                    t.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(
                        max,
                        10);
                    break;
                case LorvaLioCutFillColorSchemes.RedGreenBlue3:
                    t.ColorTableList =
                        ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill3StdDev(stats);
                    break;
                case LorvaLioCutFillColorSchemes.RedGreenBlue2:
                    t.ColorTableList =
                        ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill2StdDev(stats);
                    break;
                case LorvaLioCutFillColorSchemes.RedGreenBlue1:
                    t.ColorTableList =
                        ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill1StdDev(stats);
                    break;
                // Any unlisted scheme value falls back to the same table as Default.
                default:
                    t.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(
                        max,
                        10);
                    break;
            }
            // This must run after ColorTableList is assigned, because the continuous table is
            // derived from that list on the raster.
            t.ContinuousColorTable = ColorTablesLib.CreateContinuousColorTablesFromColorTableList(t);
            return t;
        }

        /// <summary>
        /// A NaN threshold returns 0 without reading the grid. Null cells are skipped, and a cell
        /// counts when its negated value exceeds the threshold. With a threshold of 1.0, -1.5
        /// counts, while -1.0 and +2 do not.
        /// </summary>
        private static int countPixelsGreaterThanMaxCutDepth<T> (T cutFillRaster, double maxCutDepth) where T : RasterStore, new ()
        {
            int result = 0;
            if (!double.IsNaN(maxCutDepth))
            {
                double[,] grid = cutFillRaster.GetGrid();
                int columns = cutFillRaster.ColumnCount;
                int rows = cutFillRaster.RowCount;
                double nullValue = cutFillRaster.NullValue;
                for (int i = 0; i < columns; i++)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        if (grid[i, j] == nullValue) continue;
                        if (-1 * grid[i, j] > maxCutDepth) result++;
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
