/*
 * Computes automatic drain lines over a terrain raster and lets the user drag them to new routes.
 * CalculateAutoDrains copies the source raster, raises the cells under StopLines, and breaches
 * each depression by carving a falling line from its lowest cell through its outlet and down the
 * hillside. It then weights the breached grid toward an optional preferred exit. From the start of
 * each large enough breach, it follows the lowest neighbour to the raster boundary and groups the
 * paths into an AutoDrainTree. BreachedRaster and Tree, set by that run, are what GetDrainLines,
 * the SmoothStrength setter and the move-mode methods work on. Move mode keeps a clone of the tree
 * so StopMovingDrains can discard edits, and each reroute raises DrainsUpdated with pruned,
 * smoothed lines.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using Microsoft.ApplicationInsights.DataContracts;
using NGettext.Wpf;
using SurfaceLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;

namespace SurfaceLib.Models
{
    /// <summary>
    /// Serializable settings holder and drain engine; the properties marked CacheAttribute carry a
    /// default value and are restored through CacheUtil when an instance is built.
    /// </summary>
    [Serializable]
    public class AutoDrains : NotifyPropertyChanged, ICacheable
    {
        /// <summary>
        /// Polylines in map coordinates that water must not cross; they are excluded from XML and
        /// written through StopLinesSurrogate instead.
        /// </summary>
        [XmlIgnore] public List<IEnumerable<Point>> StopLines { get; set; } = new List<IEnumerable<Point>>();
        /// <summary>
        /// Restores the cached settings into this instance before any caller-supplied value is
        /// applied.
        /// </summary>
        public AutoDrains()
        {
            CacheUtil.RestoreFromCache(this);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the cache is restored first; CellSize has no
        /// CacheAttribute, so the value passed here is what smoothing in refreshDrains and
        /// GetDrainLines uses.
        /// </summary>
        public AutoDrains(double cellSize):this()
        {
            _cellSize = cellSize;
        }
        private double _minDrainDistance;
        /// <summary>
        /// Leaf drains whose DrainLineLength is at or below this value are pruned by
        /// MinDistanceFilter; zero or a negative value switches pruning off.
        /// </summary>
        [CacheAttribute(10)] public double MinDrainDistance
        {
            get => _minDrainDistance;
            set => setValue(ref _minDrainDistance, value);
        }
        private double _smoothStrength;
        [CacheAttribute(0.6)] public double SmoothStrength
        {
            get => _smoothStrength;
            set
            {
                // When setValue returns true, both property names are passed so bindings to the
                // percentage refresh too, and the current tree is re-smoothed and published
                // through DrainsUpdated.
                if (setValue(ref _smoothStrength, value, nameof(SmoothStrength), nameof(SmoothStrengthPercentage)))
                {
                    refreshDrains(Tree);
                }
            }
        }
        /// <summary>
        /// Maps the strength range 0.3 to 0.95 onto 0 to 100; the cached default 0.6 gives (0.6 -
        /// 0.3) / 0.65 * 100, about 46.2.
        /// </summary>
        public double SmoothStrengthPercentage => ((SmoothStrength - 0.3) / 0.65 * 100);
        private double _surfaceSmoothStrength;
        [CacheAttribute()] public double SurfaceSmoothStrength
        {
            get => _surfaceSmoothStrength;
            set => setValue(ref _surfaceSmoothStrength, value, nameof(SurfaceSmoothStrength), nameof(SurfaceSmoothStrengthPercentage));
        }
        /// <summary>
        /// Percentage on a 0 to 200 scale, i.e. half the raw value; a strength of 50 reads as 25.
        /// </summary>
        public double SurfaceSmoothStrengthPercentage => SurfaceSmoothStrength / 200 * 100;
        private double _cellSize;
        public double CellSize
        {
            get => _cellSize;
            set => setValue(ref _cellSize, value);
        }


        /// <summary>
        /// Area threshold in the raster's area units; GetDrainPaths divides it by CellArea and
        /// rounds up to a pixel count, which a breach must strictly exceed.
        /// </summary>
        private double _minDrainArea;
        [CacheAttribute(50)] public double MinDrainArea
        {
            get => _minDrainArea;
            set => setValue(ref _minDrainArea, value);
        }

        /// <summary>
        /// A breach is only drained when its ClumpVolume, the summed fill depth over its cells, is
        /// strictly greater than this value.
        /// </summary>
        private double _minDrainVolumeM3;
        [CacheAttribute(1)] public double MinDrainVolumeM3
        {
            get => _minDrainVolumeM3;
            set => setValue(ref _minDrainVolumeM3, value);
        }
        /// <summary>
        /// Grid cell that drains are biased toward; when null, weightField returns an unweighted
        /// copy of the grid.
        /// </summary>
        private Point<int> _preferedExitPoint;

        public Point<int> PreferedExitPoint
        {
            get => _preferedExitPoint;
            set => setValue(ref _preferedExitPoint, value);
        }

        /// <summary>
        /// Height added per grid unit of distance from PreferedExitPoint; weightField throws
        /// NotSupportedException for values below zero.
        /// </summary>
        private double _preferedExitWeight;
        [CacheAttribute(0.001)]
        public double PreferedExitWeight
        {
            get => _preferedExitWeight;
            set => setValue(ref _preferedExitWeight, value);
        }

        /// <summary>
        /// Converted in BreachDepressions to a per-step drop of MinDrainSlopePercent * 0.01 *
        /// CellWidth, used to break ties on flat cells.
        /// </summary>
        private double _minDrainSlopePercent;
        [CacheAttribute(0.0005)]
        public double MinDrainSlopePercent
        {
            get => _minDrainSlopePercent;
            set => setValue(ref _minDrainSlopePercent, value);
        }

        /// <summary>
        /// When true, the fill raster and fill volume from the first breaching pass are copied into
        /// the two properties below.
        /// </summary>
        private bool _keepFirstDepressionFillRaster;
        [XmlIgnore]
        [CacheAttribute(false)]
        public bool KeepFirstDepressionFillRaster
        {
            get => _keepFirstDepressionFillRaster;
            set => setValue(ref _keepFirstDepressionFillRaster, value);
        }
        /// <summary>
        /// Depression-filled raster from the first breaching pass; only set when
        /// KeepFirstDepressionFillRaster is true.
        /// </summary>
        private RasterStore _firstDepressionFillRaster;
        
        [XmlIgnore]
        public RasterStore FirstDepressionFillRaster
        {
            get => _firstDepressionFillRaster;
            set => setValue(ref _firstDepressionFillRaster, value);
        }
        /// <summary>
        /// Depression volume reported by the first fill pass; only set when
        /// KeepFirstDepressionFillRaster is true.
        /// </summary>
        private double _firstDepressionFillVolume;
        [XmlIgnore]
        public double FirstDepressionFillVolume
        {
            get => _firstDepressionFillVolume;
            set => setValue(ref _firstDepressionFillVolume, value);
        }

        /// <summary>
        /// Node currently being dragged in move mode; null when no drag is in progress.
        /// </summary>
        private AutoDrainTree.Node _movingAutodrainSource;
        private bool _isInMovingAutodrainMode;
        /// <summary>
        /// Greatest distance, in map units, between the pointer and a drain line for that line to
        /// be picked up or highlighted.
        /// </summary>
        private readonly int _maxDistaceFromLineToMoveAutodrains = 10;

        /// <summary>
        /// Working copy produced by BreachRaster; CalculateAutoDrains replaces its grid with the
        /// weighted field, and the move-mode methods route new paths over that weighted grid.
        /// </summary>
        [XmlIgnore]
        public RasterStoreFast BreachedRaster { get; set; }
        /// <summary>
        /// Result of the last successful CalculateAutoDrains, or the backup restored by
        /// StopMovingDrains; null until then.
        /// </summary>
        public AutoDrainTree Tree { get; set; }

        public override string ToString() => ToStringForActivityLog();
        /// <summary>
        /// Formats the three main settings on separate lines, each passed through the chosen length
        /// units with two decimals.
        /// </summary>
        public string ToStringForActivityLog()
        {
            return _("Min Drain Area:") + " " + Units.FormatAsChosenLengthUnits(MinDrainArea, "F2") +
                Environment.NewLine + _("Smoothing Strength:") + " " + Units.FormatAsChosenLengthUnits(SmoothStrength, "F2") +
                Environment.NewLine + _("Min Drain Length:") + " " + Units.FormatAsChosenLengthUnits(MinDrainDistance, "F2");


        }
        /// <summary>
        /// Leaves move mode, clears any drag, and removes every root from the tree; the roots are
        /// copied to a list first because RemoveNode changes Roots while it is being enumerated.
        /// </summary>
        public void Clear()
        {
            this.IsInMovingAutodrainMode = false;
            this.MovingAutodrainSource = null;
            this.MovingAutodrainSourcePoint = null;
            if (Tree?.Roots == null)
            {
                return;
            }
            foreach (var autodrain in Tree.Roots.ToList())
            {
                Tree.RemoveNode(autodrain);
            }
        }
        /// <summary>
        /// Runs CalculateAutoDrains on a thread-pool thread; the token passed to Task.Run only
        /// stops a task that has not started, and cancellation during the run relies on the checks
        /// inside the calculation.
        /// </summary>
        public async Task<IEnumerable<DrainLine>> CalculateAutoDrainsAsync(RasterStore rasterStoreSource, IEnumerable<DrainLine> existingDrains, ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await Task.Run(() =>
             {
                 // Pool threads are reused, so the name is only set when the thread has none yet.
                 if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "watershed search";
                 
                 return CalculateAutoDrains(rasterStoreSource, existingDrains, progressChangedEventHandler, cancellationToken);

             }, cancellationToken);
        }
        /// <summary>
        /// Pipeline: breach the raster, weight the breached grid, trace drains to the edge, then
        /// store the tree and return its smoothed lines. When no breaches or no qualifying roots
        /// are found, a message is shown, Tree is left as it was, and only the existing drains are
        /// returned.
        /// </summary>
        public IEnumerable<DrainLine> CalculateAutoDrains(RasterStore rasterStoreSource, IEnumerable<DrainLine> existingDrains, ProgressChangedEventHandler progressChangedEventHandler = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            IEnumerable<DrainLine> result = null;
            var breachedLineAndClumpAreas = this.BreachRaster(rasterStoreSource, progressChangedEventHandler, cancellationToken);
            if (breachedLineAndClumpAreas == null || !breachedLineAndClumpAreas.Any())
            {
                MessageBoxHelper.Show(_("Not much to do. No depressions could be found"));
            }
            else
            {
                // The weighted field stays in BreachedRaster, so both the lowest-neighbour tracing
                // here and later drag reroutes favour the preferred exit.
                BreachedRaster.Grid = weightField(BreachedRaster);
                var r = GetDrainPaths(BreachedRaster, breachedLineAndClumpAreas.ToList(), progressChangedEventHandler, cancellationToken);
                if (!r.Roots.Any())
                {
                    MessageBoxHelper.Show(_("Not much to do. No sufficiently large depressions could be found"));
                }
                else
                {
                    Tree = r;
                    result = GetDrainLines();
                }
            }
            // Union drops duplicates between existing and new lines, so a line equal to an
            // existing one appears once.
            return (existingDrains ?? Enumerable.Empty<DrainLine>()).Union(result ?? Enumerable.Empty<DrainLine>());
        }

        /// <summary>
        /// Works on a fast copy of the source raster, so the caller's raster keeps its heights; the
        /// breached copy is stored in BreachedRaster for the later steps.
        /// </summary>
        public List<Breach<int>> BreachRaster(RasterStore sourceRaster, ProgressChangedEventHandler progressChangedEventHandler, CancellationToken cancellationToken)
        {
            var breachedRaster = sourceRaster.ToFastRaster();
            this.applyNonPassableLines(breachedRaster, StopLines);
            var result = this.BreachDepressions(breachedRaster, progressChangedEventHandler, cancellationToken: cancellationToken);
            this.BreachedRaster = breachedRaster;
            return result;
        }

        /// <summary>
        /// Raises every cell within one grid unit of a stop line to one above the raster maximum,
        /// so no lowest-neighbour walk passes through it. Lines with fewer than two points are
        /// skipped. Columns run one after another and rows run in parallel; each row writes only
        /// its own cell.
        /// </summary>
        private void applyNonPassableLines(RasterStoreFast breachedRaster, IEnumerable<IEnumerable<Point>> nonPassableLines)
        {
            var nonPassableGridpointLines = nonPassableLines.Where(line => line.Skip(1).Any())
                .Select(line => line.Select(point => breachedRaster.UTM2GridPoint(point).ToPoint()));
            // Read once before any cell is raised, so every barrier cell gets the same height, one
            // above the original maximum.
            var maxValue = breachedRaster.ZStatistics.Maximum + 1;
            for (int x = 0; x < breachedRaster.ColumnCount; x++)
            {
                Parallel.For(0, breachedRaster.RowCount, y =>
                {
                    foreach (var breachedNonPassableGridpointLine in nonPassableGridpointLines)
                    {
                        if (breachedNonPassableGridpointLine.DistanceToLine(new Point(x, y)) < 1)
                        {
                            breachedRaster[x, y] = maxValue;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Instance wrapper around the static version that supplies this object's slope and
        /// weighting, then copies the first fill results into the properties only when
        /// KeepFirstDepressionFillRaster is set.
        /// </summary>
        public List<Breach<int>> BreachDepressions(RasterStoreFast raster, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = BreachDepressions(
                raster: raster,
                MinDrainSlopePercent: MinDrainSlopePercent,
                FirstDepressionFillRaster: out var originalSinkFillRaster,
                FirstDepressionFillVolume: out var depressionalVolume,
                KeepFirstDepressionFillRaster: KeepFirstDepressionFillRaster,
                weightField: r => weightField(r),
                reportProgress: reportProgress,
                cancellationToken: cancellationToken);
            if (KeepFirstDepressionFillRaster)
            {
                FirstDepressionFillRaster = originalSinkFillRaster;
                FirstDepressionFillVolume = depressionalVolume;
            }
            return result;
        }
        /// <summary>
        /// Repeats fill, find, breach until the clump search reports a message instead of
        /// depressions. Each pass carves a line for every depression outlet directly into raster,
        /// so the next fill finds fewer pits. The returned list holds one Breach per carved line
        /// across all passes.
        /// </summary>
        public static List<Breach<int>> BreachDepressions(RasterStoreFast raster, double MinDrainSlopePercent, out RasterStoreFast FirstDepressionFillRaster, out double FirstDepressionFillVolume, bool KeepFirstDepressionFillRaster = false, Func<RasterStoreFast, double[,]> weightField = null, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Drop applied between equal-height cells; for example, 0.0005 percent on a 2-unit
            // cell gives 0.0005 * 0.01 * 2 = 0.00001.
            var epsilon = MinDrainSlopePercent * 0.01 * raster.CellWidth;
            if (raster == null)
            {
                throw new ArgumentNullException("raster");
            }

            List<Breach<int>> result = new List<Breach<int>>();
            reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, _("Starting breaching depressions")));
            // The raster's EdgesKdTree is cleared before roughening and breaching change the
            // heights.
            raster.EdgesKdTree = null;
            DepressionFiller.RoughenFlats(raster);

            bool repeat = true;
            FirstDepressionFillRaster = null;
            FirstDepressionFillVolume = 0;

            // Translated once outside the loop; the no-depression test compares the clump search
            // result with this exact text.
            var noDepressions = _("No depressions were found!");
            var eliminatingFlatsText = _("Eliminating flats");
            var findingDepressionsText = _("Finding depressions");
            var breachingText = _("Breaching");
            var depressionsPluralText = _("depressions");
            while (repeat)
            {
                reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, findingDepressionsText));
                // Returns the depression-filled heights and the filled volume; the filled raster
                // is what clump volumes and outlets are measured against.
                var (originalSinkFillRaster, depressionalVolume) = DepressionFiller.FillDepressionsReturnFill(raster, reportProgress, cancellationToken);

                // Only the first pass is kept, because later passes fill a raster that earlier
                // breaches have already changed.
                if (KeepFirstDepressionFillRaster && FirstDepressionFillRaster == null)
                {
                    FirstDepressionFillRaster = originalSinkFillRaster;
                    FirstDepressionFillVolume = depressionalVolume;
                }

                // The grid is swapped for the weighted field only while clumps are found and then
                // restored, so the preference steers which depressions are found while carving
                // uses the real heights.
                var ogGrid = raster.Grid;
                raster.Grid = weightField == null ? ogGrid : weightField(raster);

                var (depressionResultString, igc) = DepressionFiller.GetDepressionsClumps(raster, originalSinkFillRaster, reportProgress: reportProgress);

                raster.Grid = ogGrid;

                // When no depressions remain, flat runs are removed and, if that changed anything,
                // the raster is refilled and searched again before deciding whether to stop.
                if (depressionResultString == noDepressions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, eliminatingFlatsText));
                    if (raster.EliminateFlatRunClumps())
                    {
                        reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, findingDepressionsText));
                        raster.FillDepressions(reportProgress);

                        ogGrid = raster.Grid;
                        raster.Grid = weightField == null ? ogGrid : weightField(raster);

                        (depressionResultString, igc) = DepressionFiller.GetDepressionsClumps(raster, originalSinkFillRaster, reportProgress: reportProgress);
                        raster.Grid = ogGrid;
                    }
                }

                var allDepressionalClumps = igc;

                // A non-empty string, such as the no-depressions message, ends the loop; an empty
                // string means clumps were found and must be breached in this pass.
                if (!string.IsNullOrEmpty(depressionResultString))
                {
                    repeat = false;
                }
                else
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    reportProgress?.Invoke(null, new ProgressChangedEventArgs(0, breachingText + " " + igc.ClumpMembers.Count + " " + depressionsPluralText + "."));
                    if (string.IsNullOrEmpty(depressionResultString))
                    {
                        ogGrid = raster.Grid;
                        raster.Grid = weightField == null ? ogGrid : weightField(raster);
                        // Outlets are keyed by clump index, and each value is turned into a grid
                        // cell below; the weighted grid is in place only for this call.
                        var outlets = DepressionFiller.GetDepressionOutlets(raster, originalSinkFillRaster, allDepressionalClumps, cancellationToken, reportProgress);
                        raster.Grid = ogGrid;
                        foreach (var dep in outlets)
                        {
                            // Clump members are stored as row-major cell indices and are turned
                            // back into grid points here.
                            var clumpGridLocations = allDepressionalClumps.ClumpMembers[dep.Key].Select(c => raster.ColumnCount.GetRowMajorOrderPoint(raster.RowCount, (uint)c)).ToList();
                            var outletLocation = raster.Envelope.GetGridLocation(raster.Grid, dep.Value);

                            // Volume is the summed fill depth over the clump; cells filled by 0.2,
                            // 0.1 and 0 give 0.3.
                            double clumpVolume = 0;
                            foreach (var cell in clumpGridLocations)
                            {
                                clumpVolume += originalSinkFillRaster[cell] - raster[cell];
                            }

                            // First walk goes inward: from the outlet, repeatedly step to the
                            // lowest neighbour that is not higher and lies inside the clump,
                            // ending at the pit bottom.
                            var path = new List<Point<int>>(); // start at the outlet
                            var currentCell = outletLocation;
                            path.Add(currentCell);

                            while (true)
                            {
                                var currentHeight = raster[currentCell];
                                Point<int> nextCell = null;
                                // Of the neighbours, the last one at or below the lowest height
                                // seen so far wins.
                                foreach (var neighbor in GridHelpers.GetAllNeighbors(currentCell, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                                {
                                    var neighborHeight = raster[neighbor];
                                    if (neighborHeight <= currentHeight && clumpGridLocations.Contains(neighbor))
                                    {
                                        nextCell = neighbor;
                                        currentHeight = neighborHeight;
                                    }
                                }
                                if (nextCell != null)
                                {
                                    // Equal heights are split by lowering the next cell by
                                    // epsilon, so the walk always descends and cannot step back to
                                    // a cell it left.
                                    if (raster[nextCell] == raster[currentCell])
                                    {
                                        raster[nextCell] -= epsilon;
                                    }
                                    path.Add(nextCell);
                                    currentCell = nextCell;
                                }
                                else { break; }
                            }

                            if (path.Any())
                            {
                                currentCell = outletLocation;
                                // Second walk goes outward from the outlet over cells outside the
                                // clump, and stops once it reaches a cell lower than the pit
                                // bottom, so a falling line from the pit to that cell exists.
                                var reversedHillsidePath = new List<Point<int>> { currentCell };
                                // The last cell of the inward walk is the pit bottom.
                                var maxOutletLineHeight = raster[path.Last()];


                                while (true)
                                {
                                    var currentHeight = raster[currentCell];
                                    Point<int> nextCell = null;
                                    foreach (var neighbor in GridHelpers.GetAllNeighbors(currentCell, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                                    {
                                        var neighborHeight = raster[neighbor];
                                        if (neighborHeight <= currentHeight && !clumpGridLocations.Contains(neighbor))
                                        {
                                            nextCell = neighbor;
                                            currentHeight = neighborHeight;
                                        }
                                    }
                                    if (nextCell != null)
                                    {
                                        reversedHillsidePath.Add(nextCell);
                                        // currentHeight now holds the chosen neighbour's height;
                                        // if it equals the current cell, the neighbour is nudged
                                        // down by epsilon so the walk keeps falling.
                                        if (currentHeight == raster[currentCell])
                                        {
                                            raster[nextCell] -= epsilon;
                                        }
                                        // The cell that drops below the pit bottom is already
                                        // added, so the carved line ends on ground lower than its
                                        // start.
                                        if (maxOutletLineHeight > currentHeight)
                                        {
                                            break;
                                        }
                                        currentCell = nextCell;
                                    }
                                    else { break; }
                                }

                                // Reversing puts the pit first; Union then joins the hillside walk
                                // and drops the outlet, which both lists contain, giving pit,
                                // outlet, hillside in order.
                                path.Reverse();
                                var fullPath = path.Union(reversedHillsidePath).ToList();
                                
                                SimplifyLTurns(fullPath);

                                // Start height is the pit bottom and end height the last hillside
                                // cell; if the end is not lower, it is forced 0.01 below the start
                                // so the profile still falls.
                                var elevationDrop = raster[fullPath[0]];
                                var endElevation = raster[fullPath[fullPath.Count - 1]];
                                if (endElevation >= elevationDrop)
                                {
                                    endElevation = elevationDrop - 0.01;
                                }
                                // Linear profile: a pit at 10.0, an end at 9.5 and 6 cells give a
                                // step of 0.1, so the cells after the first are set to 9.9, 9.8,
                                // and on down to 9.5. A one-cell path has nothing after its first
                                // cell, so the loop writes nothing.
                                var elevationDif = (elevationDrop - endElevation) / (fullPath.Count - 1);

                                var pathElevation = elevationDrop;

                                foreach (var pathPoint in fullPath.Skip(1))
                                {
                                    pathElevation = pathElevation - elevationDif;
                                    raster[pathPoint] = pathElevation;
                                }

                                // The line's first point is the pit, which GetDrainPaths later
                                // uses as the start of the drain.
                                result.Add(new Breach<int>
                                {
                                    Line = fullPath.Distinct().ToList(),
                                    ClumpVolume = clumpVolume,
                                    ClumpPixels = clumpGridLocations.Count
                                });
                            }
                        }
                    }
                }
            }
            reportProgress?.Invoke(null, new ProgressChangedEventArgs(100, _("Done")));
            return result;
        }

        /// <summary>
        /// Returns a new grid with PreferedExitWeight times the Euclidean grid distance to
        /// PreferedExitPoint added to each non-null cell, so cells farther from the exit look
        /// higher. With weight 0.001, cell (3,4) against an exit at (0,0) gains 0.001 * 5 = 0.005.
        /// Null cells stay null. Columns run in parallel and each writes only its own column.
        /// </summary>
        private double[,] weightField(RasterStoreFast rasterstoreSource)
        {
            if (PreferedExitPoint == null)
            {
                return rasterstoreSource.Grid.CloneGrid();
            }
            if (PreferedExitWeight < 0)
            {
                throw new NotSupportedException(_("Unable to use a") + " PreferedExitWeight " + _("of less than 0"));
            }
            var output = new double[rasterstoreSource.ColumnCount, rasterstoreSource.RowCount];
            Parallel.For(0, rasterstoreSource.ColumnCount, x =>
            {
                for (int y = 0; y < rasterstoreSource.RowCount; y++)
                {
                    var cellValue = rasterstoreSource.Grid[x, y];
                    if (cellValue == rasterstoreSource.NullValue)
                    {
                        output[x, y] = rasterstoreSource.NullValue;
                    }
                    else
                    {
                        output[x, y] = cellValue + (this.PreferedExitWeight * Math.Abs((this.PreferedExitPoint.ToPoint() - new Point(x, y)).Length));
                    }
                }
            });
            return output;
        }

        /// <summary>
        /// Keeps breaches above both area and volume thresholds, traces each from its pit to the
        /// raster boundary, and groups the paths by the boundary cell they reach. It builds one
        /// subtree per group, adds the first root of each to a new tree, and prunes short leaves.
        /// The tree is returned, not stored; CalculateAutoDrains assigns it.
        /// </summary>
        public AutoDrainTree GetDrainPaths(RasterStoreFast raster, IEnumerable<Breach<int>> linesAndClumpAreas, ProgressChangedEventHandler ReportProgress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Example: MinDrainArea 50 over cells of area 4 gives ceil(12.5) = 13, so a clump
            // needs at least 14 pixels.
            var minClumpPixels = (int)Math.Ceiling(this.MinDrainArea / raster.CellArea);
            ReportProgress?.Invoke(null, new ProgressChangedEventArgs(0, _("Starting watershed search")));
            AutoDrainTree Tree = new AutoDrainTree();
            var clumps = linesAndClumpAreas.Where(c => c.ClumpPixels > minClumpPixels && c.ClumpVolume > MinDrainVolumeM3).ToList();
            int count = 0;
            var drainingWatershedsText = _("draining watersheds");
            int progress = 0;
            int currentProgress = 0;
            // Keyed by pit cell; a null value marks a trace that revisited a cell and was
            // abandoned.
            ConcurrentDictionary<Point<int>, List<Point<int>>> paths = new ConcurrentDictionary<Point<int>, List<Point<int>>>();
            Parallel.ForEach(clumps, clump =>
            {
                var pathClumpPoint = clump.Line.First();
                paths[pathClumpPoint] = drainToEdge(raster, pathClumpPoint);
                cancellationToken.ThrowIfCancellationRequested();
            });

            // For each distinct boundary cell reached, collects the clumps whose trace ends there;
            // clumps with a null trace end up in no group.
            var linesShedbyPoint = paths
                .Where(kvp => kvp.Value != null)
                .Select(kvp => kvp.Value.LastOrDefault())
                .Distinct()
                .ToList()
                .Select(p =>
                    clumps.Where(c => paths[c.Line.FirstOrDefault()]?.LastOrDefault() == p).ToList()
                )
                .ToList();
            ConcurrentBag<AutoDrainTree.Node> separateRoots = new ConcurrentBag<AutoDrainTree.Node>();

            // Each group builds its own AutoDrainTree, so Insert never runs on a tree shared
            // between threads.
            Parallel.ForEach(linesShedbyPoint, shedClumps =>
            {
                var t = new AutoDrainTree();

                foreach (var clump in shedClumps)
                {
                    var pathClumpPoint = clump.Line.First();
                    var path = paths[pathClumpPoint];
                    if (path != null)
                    {
                        t.Insert(path, raster);
                        cancellationToken.ThrowIfCancellationRequested();

                        Interlocked.Increment(ref count);
                        // Percentage of qualifying clumps inserted; 7 of 20 gives 35, and progress
                        // is only reported when the value rises.
                        currentProgress = count * 100 / clumps.Count;
                        if (currentProgress > progress)
                        {
                            progress = currentProgress;
                            ReportProgress?.Invoke(null, new ProgressChangedEventArgs(progress, drainingWatershedsText));
                        }
                    }
                }
                // Only the first root of each group's tree goes into the result.
                if (t.Roots.Any())
                {
                    separateRoots.Add(t.Roots.First());
                }
            });
            Tree.Roots.AddRange(separateRoots);


            // This local Tree shadows the property; MinDistanceFilter returns a pruned clone when
            // MinDrainDistance is above zero.
            Tree = MinDistanceFilter(Tree, MinDrainDistance);

            ReportProgress?.Invoke(null, new ProgressChangedEventArgs(100, _("Done")));

            return Tree;
        }

        /// <summary>
        /// Same lowest-neighbour trace as the other overload, except that it also stops on reaching
        /// the first grid point of any node already in tree, then follows that node's
        /// FullGridPoints after it so the new path joins the existing drain. The node list is taken
        /// once, before tracing.
        /// </summary>
        private static List<Point<int>> drainToEdge(RasterStoreFast raster, AutoDrainTree tree, Point<int> currentPoint)
        {
            var nodes = tree.Traverse().ToList();
           
            var path = new List<Point<int>>() { currentPoint };
            var crossesExistingDrain = false;
            while (true)
            {
                // Only a node's first grid point counts as a join, not any point along it.
                var crossedExisting = nodes.FirstOrDefault(t => t.GridPoints.FirstOrDefault() == currentPoint);
                if (crossedExisting != null)
                {
                    path.AddRange(crossedExisting.FullGridPoints.Skip(1));
                    break;
                }

                // Tracing ends once the current cell is on the boundary as IsOnGridBoundary judges
                // it, taking the null value into account.
                if (raster.Grid.IsOnGridBoundary(raster.Grid.GetLength(0), raster.Grid.GetLength(1), currentPoint.X, currentPoint.Y, raster.NullValue))
                {
                    break;
                }
                var next = GridHelpers.GetLowestNeighbor(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount);
                // Stepping onto a cell already in the path means the descent is going round in a
                // loop, so the trace is marked and null is returned after the loop.
                if (path.Contains(next))
                {
                    crossesExistingDrain = true;
                    break;
                }
                if (next == null)
                {
                    //this shouldn't happen
                    throw new ExceptionTelemetryIgnored(_("Couldn't create drain to the edge of the map. We'd like to know how you outsmarted our algorithm! Could you please send a report."));
                }
                currentPoint = next;
                path.Add(currentPoint);
            }
            SimplifyLTurns(path);
            if (!crossesExistingDrain)
            {
                return path;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Follows the lowest neighbour from currentPoint until the boundary. It returns the
        /// simplified path, or null if a step revisits a cell; if no neighbour is found it throws.
        /// </summary>
        private static List<Point<int>> drainToEdge(RasterStoreFast raster, Point<int> currentPoint)
        {
            var path = new List<Point<int>>() { currentPoint };
            var crossesExistingDrain = false;
            while (true)
            {

                if (raster.Grid.IsOnGridBoundary(raster.Grid.GetLength(0), raster.Grid.GetLength(1), currentPoint.X, currentPoint.Y, raster.NullValue))
                {
                    break;
                }
                var next = GridHelpers.GetLowestNeighbor(currentPoint, raster.Grid, raster.NullValue, raster.ColumnCount, raster.RowCount);
                if (path.Contains(next))
                {
                    crossesExistingDrain = true;
                    break;
                }
                if (next == null)
                {
                    //this shouldn't happen
                    throw new ExceptionTelemetryIgnored(_("Couldn't create drain to the edge of the map. We'd like to know how you outsmarted our algorithm! Could you please send a report."));
                }
                currentPoint = next;
                path.Add(currentPoint);
            }
            SimplifyLTurns(path);
            if (!crossesExistingDrain)
            {
                return path;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Works on a clone, so the input tree is untouched. The leaf query is deferred and runs
        /// again on each pass. Removing a short leaf can turn its parent into a leaf that is pruned
        /// in turn. For example, with a minimum of 10, a leaf of 4 goes first, then a parent of 8
        /// that has become a leaf.
        /// </summary>
        public static AutoDrainTree MinDistanceFilter(AutoDrainTree autoDrainTree, double minPathDistance)
        {
            if (minPathDistance <= 0)
            {
                return autoDrainTree;
            }
            var t = autoDrainTree.Clone(-1);
            var leafs = t.GetLeafNodes().OrderBy(d => d.DrainLineLength).Where(d => d.DrainLineLength <= minPathDistance);
            while (leafs.Any())
            {
                t.RemoveNode(leafs.First());
            }
            return t;
        }

        /// <summary>
        /// Edits path in place, removing points that make a zigzag. Example: (0,0), (1,0), (1,1)
        /// becomes (0,0), (1,1), because the outer points are diagonal neighbours.
        /// </summary>
        public static void SimplifyLTurns(List<Point<int>> path)
        {
            for (int i = 0; i < path.Count - 2; i++)
            {
                Point<int> point1 = path[i];
                Point<int> point3 = path[i + 2];

                // List.Remove drops the first element equal to point3, which here is at index i or
                // earlier, so one copy of the repeated point goes.
                if (point1 == point3)
                {
                    // A -> B -> A: remove the repeated point
                    path.Remove(point3);
                    // Steps back so the triples just before the removal are checked again against
                    // the shorter list.
                    i = Math.Max(0, i - 2);
                }
                else if (Math.Abs(point1.X - point3.X) <= 1 && Math.Abs(point1.Y - point3.Y) <= 1)
                {
                    // Case: A -> B -> C: Remove B
                    path.Remove(path[i + 1]);
                    i = Math.Max(0, i - 2);
                }
            }

        }

        #region MovingAutodrains
        [XmlIgnore]
        public bool IsInMovingAutodrainMode
        {
            get => _isInMovingAutodrainMode;
            private set => setValue(ref _isInMovingAutodrainMode, value);
        }
        [XmlIgnore]
        public AutoDrainTree.Node MovingAutodrainSource
        {
            get => _movingAutodrainSource;
            // Checks that exactly one node in Tree starts at the new node's first grid point; if
            // not, it logs a trace and clears MovingAutodrainSourcePoint, but the value is still
            // stored. A non-null value requires Tree to be set.
            set
            {
                if (value != null)
                {
                    var festNodes = Tree.Traverse().Where(n => n.GridPoints.FirstOrDefault() == value.GridPoints.First());
                    if (festNodes.Count() != 1)
                    {
                        Telemetry.TrackTrace(string.Format("Somehow the tree had {0} matching nodes. Investigate!", festNodes.Count()), SeverityLevel.Critical);
                        MovingAutodrainSourcePoint = null;
                    }
                }
                _movingAutodrainSource = value;
            }
        }
        [XmlIgnore]
        public Point<int> MovingAutodrainSourcePoint { get; set; }
        /// <summary>
        /// Clone taken when move mode starts; StopMovingDrains puts it back when changes are
        /// discarded.
        /// </summary>
        [XmlIgnore]
        internal AutoDrainTree unmodifiedTree { get; set; }

        [XmlArray]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public List<List<Point>> StopLinesSurrogate
        {
            get => StopLines.Select(line => line.ToList()).ToList();
            set
            {
                StopLines.AddRange(value);
            }
        }
        /// <summary>
        /// Backs up the tree and enters move mode; with no tree it shows a message and stays out of
        /// move mode.
        /// </summary>
        public void StartMovingDrains()
        {
            if (this.Tree == null)
            {
                MessageBoxHelper.Show(_("Odd. There's no autodrains to move"));
                return;
            }
            unmodifiedTree = Tree.Clone(-1);
            IsInMovingAutodrainMode = true;

        }
        /// <summary>
        /// Ends any drag and leaves move mode. When changes are discarded, the backup becomes Tree
        /// and its lines are published; if no backup exists, Tree becomes null and no event is
        /// raised. The backup is dropped either way.
        /// </summary>
        public void StopMovingDrains(bool saveChanges)
        {
            MovingAutodrainSource = null;
            MovingAutodrainSourcePoint = null;
            IsInMovingAutodrainMode = false;
            if (!saveChanges)
            {
                Tree = unmodifiedTree;
                if (Tree != null)
                {
                    this.refreshDrains(this.Tree);
                }
            }
            unmodifiedTree = null;
        }

        /// <summary>
        /// Outside move mode the original point is returned unchanged. If no leaf starts at
        /// originalGridPoint, a new drain is traced from newGridPoint, joined to the tree and
        /// inserted; otherwise that leaf is rerouted from newGridPoint. Either way, the result is
        /// the start cell of the node that now holds the route.
        /// </summary>
        public Point<int> MoveSource(Point<int> originalGridPoint, Point<int> newGridPoint)
        {
            if (!IsInMovingAutodrainMode)
            {
                return originalGridPoint;
            }
            if (Tree == null)
            {
                throw new ArgumentNullException("Tree");
            }


            var node = Tree.GetLeafNodes().FirstOrDefault(r => r.GridPoints.First() == originalGridPoint);
            if (node == null)
            {
                List<Point<int>> path = drainToEdge(BreachedRaster, Tree, newGridPoint);
                if (path == null)
                {
                    throw new InvalidOperationException("Unable to drain to the edge of the field.");
                }

                return Tree.Insert(path, BreachedRaster).GridPoints.First();
            }
            // isMovingCircle makes the kept prefix empty: the leaf's first point has index 0,
            // which becomes -1, and Take(0) keeps nothing, so the whole leaf is replaced by the
            // new route.
            return this.drainDraggedDrainToEdge(newGridPoint, BreachedRaster, node, node.GridPoints.First(), Tree, true).GridPoints.First();



        }
        /// <summary>
        /// Picks the drain line nearest to the click, within _maxDistaceFromLineToMoveAutodrains,
        /// and makes it the dragged node. The snapped grid cell becomes the drag point, and if the
        /// node lacks that cell it is added to the node. Returns false outside move mode, off the
        /// raster, or when no line is close enough.
        /// </summary>
        public bool TryStartMovingLine(Point utmPoint)
        {
            if (!IsInMovingAutodrainMode || Tree == null)
            {
                return false;
            }
            var gridpoint = this.BreachedRaster.Envelope.GetGridLocation(BreachedRaster.Grid, utmPoint);
            if (!BreachedRaster.Grid.IsInBoundsAndNonNull(BreachedRaster.NullValue, gridpoint))
            {
                return false;
            }
            AutoDrainTree.Node nearest = null;
            var maxDistance = double.MaxValue;
            var nearestPoint2 = new Point();
            var nearestStartOfSegment = new Point();
            int segmentIndex = 0;
            foreach (var drain in Tree.Traverse())
            {
                var points = drain.UTMPoints.Select(n => n.ToPoint()).ToList();

                var (nearestStartOfSegment1, nearestEndOfSegment) = points.GetNearestSegmentOfLine(utmPoint, out segmentIndex);
                var nearestPointOnLine = points.GetNearestPointOnLine(utmPoint);
                var possibleDistance = (nearestPointOnLine - utmPoint).Length;
                if (possibleDistance < maxDistance
                    && possibleDistance < _maxDistaceFromLineToMoveAutodrains)
                {

                    nearestPoint2 = nearestPointOnLine;
                    nearestStartOfSegment = nearestStartOfSegment1;
                    maxDistance = possibleDistance;
                    nearest = drain;
                }



            }
            // nearestPoint2 still holding its default value means no line was within range.
            if (nearestPoint2 == new Point())
            {
                return false;
            }
            MovingAutodrainSource = nearest;
            var gridPoint = BreachedRaster.UTM2GridPoint(nearestPoint2);
            MovingAutodrainSourcePoint = gridPoint;
            // The cell and its map point go in right after the nearest segment start, at the same
            // index in GridPoints and UTMPoints, so the two arrays stay aligned.
            if (!MovingAutodrainSource.GridPoints.Contains(MovingAutodrainSourcePoint)) //if there's no gridpoint match we need to make one
            {
                var pointIndex = MovingAutodrainSource.UTMPoints.IndexOf(a => a.X == nearestStartOfSegment.X && a.Y == nearestStartOfSegment.Y);
                if (pointIndex == -1)
                {
                    throw new InvalidOperationException("Unable to find move point.");
                }
                // The map point is re-derived from the grid cell, so the inserted UTM point is the
                // cell's own location, with Z read from the breached raster.
                nearestPoint2 = BreachedRaster.GridPoint2UTM(gridPoint);

                MovingAutodrainSource.GridPoints = MovingAutodrainSource.GridPoints.Take(pointIndex + 1).Concat(new[] { gridPoint }).Concat(MovingAutodrainSource.GridPoints.Skip(pointIndex + 1)).ToArray();
                MovingAutodrainSource.UTMPoints = MovingAutodrainSource.UTMPoints.Take(pointIndex + 1).Concat(new[] { new XYZPoint(nearestPoint2.X, nearestPoint2.Y, BreachedRaster[gridPoint]) }).Concat(MovingAutodrainSource.UTMPoints.Skip(pointIndex + 1)).ToArray();
            }
            if (MovingAutodrainSource.GridPoints.IndexOf(MovingAutodrainSourcePoint) == -1)
            {
                throw new InvalidOperationException("Unable to find move point..");
            }
            return true;
        }
        /// <summary>
        /// While dragging, reroutes the dragged node toward the pointer, keeps the rebuilt node as
        /// the new source, and returns false. Without a drag, returns true when the pointer is
        /// within range of any drain segment, for hover feedback.
        /// </summary>
        public bool MouseMove(Point utmPoint)
        {
            if (!IsInMovingAutodrainMode)
            {
                return false;
            }
            if (MovingAutodrainSourcePoint != null)
            {
                try
                {
                    if (!MovingAutodrainSource.GridPoints.Contains(MovingAutodrainSourcePoint))
                    {
                        Telemetry.TrackTrace("Unable to find move point in MouseMove.", SeverityLevel.Critical);
                        MovingAutodrainSourcePoint = null;
                        return false;
                    }
                    // drainDraggedDrainToEdge returns a new node that replaces the old one in the
                    // tree, so the source must be updated for the next move.
                    MovingAutodrainSource = this.drainDraggedDrainToEdge(utmPoint, BreachedRaster, MovingAutodrainSource, MovingAutodrainSourcePoint, Tree);
                }
                catch (Exception ex)
                {
                    // The drag point is cleared before rethrowing, so later moves do nothing until
                    // a new drag starts.
                    MovingAutodrainSourcePoint = null;
                    throw ex;
                }
                return false;

            }
            else if (IsInMovingAutodrainMode && Tree != null)
            {
                foreach (var drain in Tree.Traverse())
                {
                    var points = drain.UTMPoints.Select(n => n.ToPoint()).ToList();
                    var (_, (nearestEdgeStart, nearestEdgeEnd)) = PolyLineUtils.GetNearestPointAndSegmentOnLine(points, utmPoint);
                    if (PolyLineUtils.DistanceOfPointToLine(nearestEdgeStart, nearestEdgeEnd, utmPoint, true) < _maxDistaceFromLineToMoveAutodrains)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only clears the drag state; the reroutes made during MouseMove stay in the tree until
        /// StopMovingDrains decides whether to keep them.
        /// </summary>
        public void TryFinishMovingLine()
        {
            if (!IsInMovingAutodrainMode || MovingAutodrainSource == null)
            {
                return;
            }
            if (MovingAutodrainSource != null)
            {
                MovingAutodrainSource = null;
                MovingAutodrainSourcePoint = null;
                return;
            }
        }

        /// <summary>
        /// Converts the pointer's map position to a grid cell and hands off to the grid overload.
        /// </summary>
        private AutoDrainTree.Node drainDraggedDrainToEdge(Point utmPoint, RasterStoreFast raster, AutoDrainTree.Node sourceNode, Point<int> movingAutodrainSourcePoint, AutoDrainTree tree)
        {
            if (raster == null)
            {
                throw new ArgumentNullException("raster");
            }
            var gridPoint = RasterMorphs.UTM2GridPoint(raster, utmPoint);
            return this.drainDraggedDrainToEdge(gridPoint, raster, sourceNode, movingAutodrainSourcePoint, tree);
        }
        /// <summary>
        /// Removes sourceNode from the tree, traces a new path from gridPoint to the boundary or an
        /// existing drain, and cuts that path at its first crossing with each remaining node,
        /// splicing in the node's downstream points. It then prefixes the part of sourceNode up to
        /// the drag point and inserts the result. The root name and children move to the new node,
        /// and DrainsUpdated is raised.
        /// </summary>
        private AutoDrainTree.Node drainDraggedDrainToEdge(Point<int> gridPoint, RasterStoreFast raster, AutoDrainTree.Node sourceNode, Point<int> movingAutodrainSourcePoint, AutoDrainTree tree, bool isMovingCircle = false)
        {
            if (gridPoint == null)
            {
                throw new ArgumentNullException("gridPoint");
            }
            if (raster == null)
            {
                throw new ArgumentNullException("raster");
            }
            if (sourceNode == null)
            {
                throw new ArgumentNullException("sourceNode");
            }
            if (movingAutodrainSourcePoint == null)
            {
                throw new ArgumentNullException("movingAutodrainSourcePoint");
            }
            if (tree == null)
            {
                throw new ArgumentNullException("tree");
            }
            if (!tree.Traverse().Contains(sourceNode))
            {
                throw new InvalidOperationException("Unknown source node");
            }

            // A target off the raster or on a null cell is replaced by a non-null cell on the line
            // from the drag point toward it.
            if (!raster.Grid.IsInBoundsAndNonNull(raster.NullValue, gridPoint))
            {
                gridPoint = raster.Grid.FindNonNullPointOnLine(raster.NullValue, movingAutodrainSourcePoint, gridPoint);
            }

            List<Point<int>> path;
            var backupTree = tree.Clone(-1);
            try
            {
                // The dragged node is detached first so the new trace cannot join onto the drain
                // it is replacing.
                tree.Roots.Remove(sourceNode);
                sourceNode?.Parent?.RemoveChild(sourceNode);

                path = drainToEdge(raster, tree, gridPoint);
                if (path == null)
                {
                    throw new InvalidOperationException("Somehow we couldn't drain the line to the edge");
                }
                // When dragging from an interior point, the drag point is put first, so the new
                // route starts where the kept part of the old node ends.
                if (movingAutodrainSourcePoint != sourceNode.GridPoints.First())
                {
                    path.Insert(0, movingAutodrainSourcePoint);
                }

                // A crossing is found from the segments of both polylines; a default intersection
                // point means none.
                foreach (var node in tree.Traverse())
                {
                    var (intersectionPoint, (lineSegmentStart1, lineSegmentEnd), (lineSegmentStart2, lineSegmentEnd2)) =
                        path.ToPoints().FindIntersection(node.GridPoints.ToPoints());
                    if (intersectionPoint != default)
                    {
                        var iP = new Point<int>(intersectionPoint);
                        var topEnd = new Point<int>(lineSegmentStart1);
                        var intersectPoint = new Point<int>(lineSegmentStart2);

                        var pos = node.GridPoints.IndexOf(intersectPoint);
                        if (pos == -1)
                        {
                            throw new InvalidOperationException("Error intersecting lines (nodeindex)");
                        }

                        var ind = path.IndexOf(topEnd);
                        if (ind == -1)
                        {
                            throw new InvalidOperationException("Error intersecting lines");
                        }
                        // Keeps the path up to and including the start of the crossing segment,
                        // then adds the crossing cell.
                        path.RemoveRange(ind + 1, path.Count - (ind + 1));

                        path.Add(iP);

                        // The crossing cell is added to the crossed node after its segment start,
                        // in both arrays, so the node passes through the junction.
                        if (!node.GridPoints.Contains(iP))
                        {
                            node.GridPoints = node.GridPoints.Take(pos + 1).Concat(new[] { iP }).Concat(node.GridPoints.Skip(pos + 1)).ToArray();
                            var newUTMPointFortreePoints = new XYZPoint(raster.GridPoint2UTM(iP));
                            newUTMPointFortreePoints.Z = raster[iP];
                            node.UTMPoints = node.UTMPoints.Take(pos + 1).Concat(new[] { newUTMPointFortreePoints }).Concat(node.UTMPoints.Skip(pos + 1)).ToArray();


                        }
                        // Continues along the crossed node's full downstream route from the
                        // junction onward.
                        path.AddRange(node.FullGridPoints.SkipWhile((g) => (g != iP)));

                    }
                }
                // Example: a source with points a, b, c, d dragged at c gives index 2, so a, b, c
                // are kept in front of the new route.
                var originalMovingPointIndex = sourceNode.GridPoints.IndexOf(movingAutodrainSourcePoint);
                if (originalMovingPointIndex == -1)
                {
                    throw new InvalidOperationException("Unable to find move point...");
                }
                if (isMovingCircle)
                {
                    originalMovingPointIndex--;
                }
                path = sourceNode.GridPoints.Take(originalMovingPointIndex + 1).Concat(path).ToList();
                var newNode = tree.Insert(path, raster);
                // A root keeps its name so the renamed drain stays recognisable after rerouting.
                if (sourceNode.IsRoot)
                {//retain the original name if it's a root node.
                    newNode.RootName = sourceNode.RootName;
                }
                // Tributaries of the old node now feed the new node.
                foreach (var child in sourceNode.Children)
                {
                    newNode.AddChild(child);
                }

                refreshDrains(tree);
                return newNode;
            }
            catch (Exception ex)
            {
                tree = backupTree;
                throw ex;
            }




        }
        #endregion


        /// <summary>
        /// One carved depression: ClumpPixels is the clump's cell count, ClumpVolume its summed
        /// fill depth, and Line runs from the pit through the outlet down the hillside.
        /// </summary>
        public class Breach<T> where T : struct, IComparable
        {
            public int ClumpPixels { get; set; }
            public double ClumpVolume { get; set; }

            public List<Point<T>> Line { get; set; }
        }


        /// <summary>
        /// Publishes the pruned and smoothed lines of tree, or an empty sequence when tree is null;
        /// nothing happens if no handler is attached.
        /// </summary>
        private void refreshDrains(AutoDrainTree tree)
        {
            var r = tree == null ? Enumerable.Empty<DrainLine>() : MinDistanceFilter(tree, MinDrainDistance).ToSmoothedDrainLines(SmoothStrength, _cellSize).ToList();
            DrainsUpdated?.Invoke(r);
        }

        public delegate void DrainsUpdatedEventHandler(IEnumerable<DrainLine> newDrainup);
        public event DrainsUpdatedEventHandler DrainsUpdated;

        /// <summary>
        /// Prunes short leaves from Tree and smooths it; existing lines are put first with Concat,
        /// so duplicates are kept, unlike CalculateAutoDrains, which uses Union.
        /// </summary>
        public IEnumerable<DrainLine> GetDrainLines(IEnumerable<DrainLine> existingDrains = null)
        {
            if (Tree == null)
            {
                return existingDrains ?? Enumerable.Empty<DrainLine>();
            }
            var r = MinDistanceFilter(Tree, MinDrainDistance).ToSmoothedDrainLines(SmoothStrength, _cellSize);

            return existingDrains == null ? r : existingDrains.Concat(r);
        }
    }
}
