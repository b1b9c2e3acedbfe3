/*
 * Holds the settings and results of a haul analysis. From a difference raster and a stockpile
 * point it estimates haul trips, averages their distance and totals the cut volume. It then writes
 * a text report and can draw the trips into a temporary haul-map layer. Setting the difference
 * layer, stockpile location or extent reruns CalculateHaulStatistics whenever setValue reports a
 * change. ProduceHaulMap draws the Hauls list that this run fills, so it must come after it.
 * HoursWorking is derived from the bucket size and speed, the average haul and the total cut.
 */
using CommonLib.HelperCode;
using ControlOverlays.Models;
using ControlLayerManagement.Models;
using MapLib;
using SurfaceLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ControlLayerManagement.Commands;
using MapLib.Design_Tools;
namespace ControlOverlays.HaulsTool
{
    public class AnalyzeHaulsData : LayerVariables
    {
        /// <summary>
        /// Used as the MapperId when none has been assigned.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "DesignSurfaceStats";
        public const double SLOPE_KERNEL_SIZE = 10.0;

        private SurfaceStatisticsExtentType _surfaceStatisticsExtent = SurfaceStatisticsExtentType.RegionPart;

        private Point? _location;

        public Point? StockpileLocation
        {
            get => _location;
            set
            {
                // Recalculation runs only when setValue reports a change, so assigning the same
                // point does no work.
                if (setValue(ref _location, value))
                    CalculateHaulStatistics();
            }
        }

        /// <summary>
        /// Get or sets the extent over which statistics are calculated. Currently: whole map, region, or part.
        /// If the latter two, only areas within the defining line are included.
        /// </summary>
        public SurfaceStatisticsExtentType SurfaceStatisticsExtent
        {
            get => _surfaceStatisticsExtent;
            set
            {
                if (setValue(ref _surfaceStatisticsExtent, value))
                    CalculateHaulStatistics();
            }
        }

        private HaulAggregation _aggregationTechnique;

        [Cache(HaulAggregation.VolumeSum)]
        public HaulAggregation AggregationTechnique
        {
            get => _aggregationTechnique;
            set => setValue(ref _aggregationTechnique, value);
        }

        private bool _outputHaulLayer = true;

        [Cache(true)]
        public bool OutputHaulLayer
        {
            get => _outputHaulLayer;
            set => setValue(ref _outputHaulLayer, value);
        }

        private string _haulStatistics;

        [XmlIgnore]
        public string Statistics
        {
            get => _haulStatistics;
            set => setValue(ref _haulStatistics, value);
        }

        private double _averageHaulMeters;

        [XmlIgnore]
        public double AverageHaulMeters
        {
            get => _averageHaulMeters;
            set => setValue(ref _averageHaulMeters, value, nameof(HoursWorking));
        }

        private double _totalCutCubicMeters;

        [XmlIgnore]
        public double TotalCutCubicMeters
        {
            get => _totalCutCubicMeters;
            set => setValue(ref _totalCutCubicMeters, value, nameof(HoursWorking));
        }

        private double _bucketCubicMeters = 6.0;
        [Cache(6)]
        public double BucketCubicMeters
        {
            get => _bucketCubicMeters;
            // Clamped to at least 0.001 so HoursWorking never divides by zero. A zero or negative
            // input becomes 0.001.
            set => setValue(ref _bucketCubicMeters, Math.Max(0.001, value), nameof(HoursWorking));
        }

        /// <summary>
        /// Default of 50/18 m/s, about 2.78 m/s. The setter clamps it the same way as the bucket
        /// size.
        /// </summary>
        private double _bucketSpeedMetersPerSecond = 50.0 / 18.0;
        [Cache(50.0 / 18.0)]
        public double BucketSpeedMetersPerSecond
        {
            get => _bucketSpeedMetersPerSecond;
            set => setValue(ref _bucketSpeedMetersPerSecond, Math.Max(0.001, value), nameof(HoursWorking));
        }

        [XmlIgnore]
        public double HoursWorking
        {
            get
            {
                var cubesPerTrip = BucketCubicMeters;              // Cubic meters in the bucket.
                var tripsTotal = TotalCutCubicMeters / cubesPerTrip; // Total number of trips as a function of total cut cubic meters.
                var metersPerTrip = AverageHaulMeters * 2;         // Round trip metets traveled.
                // Example: a 6 m³ bucket and 600 m³ of cut give 100 trips. A 500 m average haul
                // gives a 1000 m round trip. At 50/18 m/s that trip takes 360 s, which is 0.1 h,
                // so the result is 10 hours.
                return metersPerTrip / BucketSpeedMetersPerSecond / 3600 * tripsTotal;
            }
        }

        private List<HaulTrip> _coarseHauls;

        [XmlIgnore]
        public List<HaulTrip> CoarseHauls
        {
            get => _coarseHauls;
            set => setValue(ref _coarseHauls, value);
        }

        private List<HaulTrip> _hauls;

        [XmlIgnore]
        public List<HaulTrip> Hauls
        {
            get => _hauls;
            set => setValue(ref _hauls, value);
        }

        /// <summary>
        /// The ratio of compacted volume to uncompacted volume.
        /// </summary>
        private double _compactionRatio = 1;
        /// <summary>
        /// Passed to both haul estimates and to the cut/fill statistics in CalculateHaulStatistics.
        /// </summary>
        [Cache(1)]
        public double CompactionRatio
        {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, value);
        }

        private double _haulSpeed;
        public double HaulSpeed
        {
            get => _haulSpeed;
            set => setValue(ref _haulSpeed, value);
        }

        private ElevationLayerVariables _differenceLayer;
        public ElevationLayerVariables DifferenceLayer
        {
            get => _differenceLayer;
            set
            {
                if (setValue(ref _differenceLayer, value))
                {
                    // The estimates read this raster copy rather than the layer. Hauls is cleared
                    // first so that, if the recalculation returns early, ProduceHaulMap returns
                    // null instead of drawing trips from the previous layer.
                    DifferenceRaster = _differenceLayer?.GridLayer?.ToRasterStore("Serialized Grid");
                    Hauls = null;
                    CalculateHaulStatistics();
                }
            }
        }

        private RasterStoreFast _differenceRaster;

        [XmlIgnore]
        public RasterStoreFast DifferenceRaster
        {
            get => _differenceRaster;
            set => setValue(ref _differenceRaster, value);
        }

        private string _mapperId;

        public override string MapperId
        {
            // Falls back to the prefix constant and stores it, so later reads return the same
            // value until it is set.
            get => _mapperId = _mapperId ?? MAPPER_ID_PREFIX;
            set => _mapperId = value;
        }

        private LayerVariablesCollection _elevationLayers;

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        /// <summary>
        /// No thumbnail is produced for this layer.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public void CalculateHaulStatistics()
        {
            // Skips the run when there is no raster or the stockpile is exactly at (0,0). A null
            // location does not stop the run, because a null X compared with 0 is false, so the
            // null is passed to the estimators.
            if (DifferenceRaster == null || (StockpileLocation?.X == 0 && StockpileLocation?.Y == 0))
                return;

            var data = DifferenceLayer;

            // Two estimates are made. Hauls feeds the report and the haul map. CoarseHauls
            // supplies the average distance used by HoursWorking, and its call also returns the
            // total cut through the out argument.
            Hauls = Haul.EstimateSPHauls(DifferenceRaster, StockpileLocation, CompactionRatio);
            CoarseHauls = Haul.EstimateJJHauls(DifferenceRaster, StockpileLocation, CompactionRatio, out var cut, true);
            AverageHaulMeters = Haul.AverageDistancePerCubicMeter(CoarseHauls);
            TotalCutCubicMeters = cut;

            var SB = new StringBuilder();
            // The report is the haul summary, then a blank line, then the cut/fill statistics of
            // the difference layer's grid.
            SummarizeHaulStats(SB, Hauls, StockpileLocation, CompactionRatio);
            SB.AppendLine();
            var cutFillStats = ControlLayerManagement.Models.ElevationLayerVariables.CalculateCutFillStats(data.GridLayer, CompactionRatio,
                null, null, true);
            SB.AppendLine(cutFillStats);

            Statistics = SB.ToString();
        }

        public ElevationLayerVariables ProduceHaulMap()
        {
            // Returns null until CalculateHaulStatistics has produced Hauls. The editor's
            // showPreviewLayer then only removes the old preview.
            if (DifferenceRaster == null || Hauls == null)
                return null;

            double[,] grid;
            // Sum and Max share the line-drawing method, which is told by a flag whether to sum.
            // Pass count uses its own counter. Any other value draws maxima.
            switch (AggregationTechnique)
            {
                case HaulAggregation.VolumeSum:
                case HaulAggregation.VolumeMax:
                    grid = DrawHaulsBresenham(DifferenceRaster, Hauls, AggregationTechnique == HaulAggregation.VolumeSum);
                    break;
                case HaulAggregation.PassCount:
                    grid = DrawHaulsPassCount(DifferenceRaster, Hauls);
                    break;
                default:
                    // Optional: handle unexpected enum values
                    grid = DrawHaulsBresenham(DifferenceRaster, Hauls, false);
                    break;
            }
            // The drawn grid has the same column and row counts as the difference raster, so it is
            // cloned onto that raster.
            var rasterStore = DifferenceRaster.Clone(grid);

            rasterStore.ContinuousColorTable = MapLib.ColorTablesLib.CreateContinuousColorTable(System.Windows.Media.Colors.Yellow,
                System.Windows.Media.Color.FromArgb(0, 128, 0, 255));

            // Create a color table.
            rasterStore.ColorTableList = MapLib.ColorTablesLib.CreateSigmoidalMonocolorTableList(1,
                System.Windows.Media.Colors.Black, System.Windows.Media.Colors.Yellow,
                0.0, 0.9);

            // Created as temporary. The editor's OnCommit clears the flag when the layer should be
            // kept.
            var elevationLayer = new ElevationLayerVariables(rasterStore)
            {
                IsTemporaryLayer = true,
                IsActive = true
            };
            // The default case takes the volume label, which matches the fallback drawing chosen
            // above.
            switch (AggregationTechnique)
            {
                case HaulAggregation.VolumeSum:
                case HaulAggregation.VolumeMax:
                default:
                    rasterStore.RasterName = "Haul volumes for " + DifferenceLayer.DisplayName;
                    elevationLayer.SurfaceType = ControlLayerManagement.Models.SurfaceType.HaulMap; ;
                    break;
                case HaulAggregation.PassCount:
                    rasterStore.RasterName = $"Haul passes for " + DifferenceLayer.DisplayName;
                    elevationLayer.SurfaceType = ControlLayerManagement.Models.SurfaceType.HaulMap; ;
                    break;
            }
            elevationLayer.DisplayName = rasterStore.RasterName;
            return elevationLayer;
        }

        /// <summary>
        /// Draw the given hauls across a grid, summing or taking the maximum of their volumes in each cell.
        /// </summary>
        public static double[,] DrawHaulsBresenham(RasterStoreFast raster, IEnumerable<HaulTrip> trips, bool sumVolumes)
        {
            var original = raster.Grid;
            var cols = raster.ColumnCount;
            var rows = raster.RowCount;
            // Indexed [column, row]. A 0 means no trip has touched the cell yet.
            var grid = new double[cols, rows];

            foreach (var trip in trips)
            {
                var from = raster.UTM2GridPoint(trip.UtmFrom);
                var to = raster.UTM2GridPoint(trip.UtmTo);
                // Trips are handled one after another, while the cells along a single trip's line
                // are updated in parallel. Example: trips of 20 and 30 crossing one cell give 50
                // when summing and 30 when taking the maximum.
                PolyLineUtils.GetPointsOnLine(from.X, from.Y, to.X, to.Y)
                    .AsParallel()
                    .ForAll(point =>
                    {
                        if (sumVolumes)
                            grid[point.X, point.Y] += trip.Volume;
                        else
                            grid[point.X, point.Y] = Math.Max(trip.Volume, grid[point.X, point.Y]);
                    });
            }
            // Set to null or zero if it hasn't been drawn.
            var nullValue = raster.NullValue;
            // Cells still at 0 become the raster's null value so they show as empty. A cell whose
            // volumes add up to exactly 0 is nulled too.
            for (var column = 0; column < cols; ++column)
            {
                // The lambda captures this copy, because a for-loop variable is one shared
                // variable across iterations.
                var col = column;
                System.Threading.Tasks.Parallel.For(0, rows,
                    row =>
                    {
                        if (grid[col, row] == 0)
                            grid[col, row] = nullValue;
                    });
            }
            return grid;
        }

        /// <summary>
        /// Count the given hauls passing through each cell of a grid.
        /// </summary>
        public static double[,] DrawHaulsPassCount(RasterStoreFast raster, IEnumerable<HaulTrip> trips)
        {
            var cols = raster.ColumnCount;
            var rows = raster.RowCount;
            var intGrid = new int[cols, rows];
            // Trips run in parallel here, so two trips may hit the same cell at once.
            // Interlocked.Increment keeps every pass counted.
            System.Threading.Tasks.Parallel.ForEach(trips, trip =>
            {
                    var from = raster.UTM2GridPoint(trip.UtmFrom);
                    var to = raster.UTM2GridPoint(trip.UtmTo);
                    foreach (var point in PolyLineUtils.GetPointsOnLine(from.X, from.Y, to.X, to.Y))
                        System.Threading.Interlocked.Increment(ref intGrid[point.X, point.Y]);
                    return;
            });
            var nullValue = raster.NullValue;
            var resultGrid = new double[cols, rows];
            for (int col = 0; col < cols; ++col)
            {
                System.Threading.Tasks.Parallel.For(0, rows,
                    row =>
                    {
                        // Untouched cells become the null value. Other cells hold their count, so
                        // three trips crossing a cell give 3.
                        if (intGrid[col, row] == 0)
                            resultGrid[col, row] = nullValue;
                        else
                            resultGrid[col, row] = intGrid[col, row];
                        return;
                    });
            }
            return resultGrid;
        }

        /// <summary>
        /// Appends to the caller's builder and returns that same builder. A null or empty trip list
        /// adds only the "No hauls identified" line.
        /// </summary>
        public static StringBuilder SummarizeHaulStats(StringBuilder SB, IEnumerable<HaulTrip> hauls, Point? stockpileLocation, double compactionRatio)
        {
            void appendLength(double meters)
            {
                SB.Append(Units.FormatAsChosenLengthUnits(meters, "N0"));
            }
            void appendVolume(double cubes)
            {
                SB.Append(Units.FormatAsChosenVolumeUnits(cubes, "N0"));
            }

            if (hauls == null || !hauls.Any())
            {
                SB.AppendLine(NGettext.Wpf.Translation._("No hauls identified"));
                return SB;
            }

            var meters = Haul.AverageDistancePerCubicMeter(hauls);
            SB.Append(NGettext.Wpf.Translation._("Average haul distance: ")).AppendLine(Units.FormatAsChosenLengthUnits(meters, "N0"));
            // Shortest and longest are taken from each trip's Length, after the volume-weighted
            // average distance.
            var minimum = hauls.Min(h => h.Length);
            SB.Append(NGettext.Wpf.Translation._("Shortest haul: ")).AppendLine(Units.FormatAsChosenLengthUnits(minimum, "N0"));
            var maximum = hauls.Max(h => h.Length);
            SB.Append(NGettext.Wpf.Translation._("Longest haul: ")).AppendLine(Units.FormatAsChosenLengthUnits(maximum, "N0"));

            SB.AppendLine();
            // Each group returned by AggregateTrips becomes one tab-separated row under the
            // header. The row holds the low and high distance, the total volume and the average
            // distance, formatted with no decimals.
            var aggregations = Haul.AggregateTrips(hauls, double.NaN, 10, double.NaN);
            SB
                .Append(NGettext.Wpf.Translation._("Start Distance"))
                .Append('\t')
                .Append(NGettext.Wpf.Translation._("End Distance"))
                .Append('\t')
                .Append(NGettext.Wpf.Translation._("Volume"))
                .Append('\t')
                .Append(NGettext.Wpf.Translation._("Average Distance"))
                .AppendLine();
            foreach (var dist in aggregations)
            {
                appendLength(dist.DistanceLow);
                SB.Append('\t');
                appendLength(dist.DistanceHigh);
                SB.Append('\t');
                appendVolume(dist.TotalVolume);
                SB.Append('\t');
                appendLength(dist.DistanceAverage);
                SB.AppendLine();
            }
            return SB;
        }
    }
}
