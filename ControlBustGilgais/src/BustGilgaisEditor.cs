using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays;
using ControlLayerManagement.Models;
using ControlPlaneOfBestFit;
using SurfaceLib.Models;
using CommonWindows;
using GradeDesignProjectVariables;
using OptimisationHelpers;
using System.Windows.Controls;
using System.Windows.Threading;
using MapLib.Design_Tools;


namespace ControlBustGilgais
{
    /// <summary>
    /// Editor class for Bust Gilgais sweep deformation operations.
    /// Connects to the MapControl and manages overlay creation, modification, and removal.
    /// </summary>
    public class BustGilgaisEditor : OverlayEditor
    {
        public const string BUSTED_LAYER_NAME = "Busted Layer (Temporary)";

        private readonly BackgroundWorker _worker;


        static Stopwatch _stopwatch;


       
        public BustGilgaisEditor(MapControl mapper, BustGilgaisData layer)
            : base(mapper, layer)
        {
        }

        /// <summary>
        /// Definition of the cursor used when creating an instance of this mapping object.
        /// </summary>
        public override MappingCursorType CreateCursor { get { return MappingCursorType.Default; } }

        /// <summary>
        /// Definition of the cursor used when editing an instance of this mapping object.
        /// </summary>
        public override MappingCursorType EditCursor { get { return MappingCursorType.Default; } }

        //main function
        public override async void Update()
        {
            BustGilgaisData data = Layer as BustGilgaisData;

            if (data.SurfaceLayer == null) return;



            using (data.BusyStatus.Start("Commencing...", allowCancel: true))
            {

                try
                {

                    ((OverlayEditor)data.Editor).MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
                    // Any earlier preview is removed and results are marked stale before
                    // recalculating, so a cancelled run leaves no outdated layer.
                    data.ResultsIn = false;

                    // The iterative work runs off the UI thread. The preview layer is added back
                    // on the UI thread inside BustGilgaisOnce.
                    data.ResultRasterStore = await Task.Run(() => BustGilgaisIterative(data, ControlWindow, data.BusyStatus.CancellationToken));
                    
                    // Track that a user successfully interacted with the feature.
                    Telemetry.TrackFeature("Gilgais", "Previewed", "Design", "Window");

                }
                catch (OperationCanceledException)
                {
                    // Task was canceled by the user, no error handlign needed.
                    return;
                }
                catch (AggregateException e) when (e.InnerException is OperationCanceledException)
                {
                    // Task was canceled by the user, no error handlign needed.
                    return;
                }
            }



        }

        /// <summary>
        /// Applies multiple passes of BustGilgais, alternating sweeping with optimising a best fit design.
        /// </summary>
        public static RasterStoreFast BustGilgaisIterative(
            BustGilgaisData data,
            Window controlWindow = null,
            CancellationToken cancellationToken = new CancellationToken())
        {
            const int iterations = 3;

            //loads source elevation
            var elevation = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid").ToFastRaster();
            RasterStoreFast inputRaster = elevation.Clone();

            // The drain bottom cannot be narrower than one cell, otherwise a drain could fall
            // between cell centres. This writes back to the shared data.
            data.BottomWidth = Math.Max(data.BottomWidth, inputRaster.CellWidth);

            // Find the best fit design.
            double prevCutVolume;
            double cutFillRatio = 1.0;
            double cutVolume = double.MinValue;
            double fillVolume = double.MaxValue;

            var surfaceDesignParameters = new SurfaceDesignParameters()
            {
                BustGilgais = false,

                CutFillRatio = data.CutFillRatio,

                LPSolveSelected = true,
                LimitFillTotal = false,
                LimitCutTotal = false,
                LimitFill = false,
                LimitCut = false,
                LimitDirSlopeLower = false,
                LimitDirSlopeUpper = false,
                LimitCrossSlopeLower = false,
                LimitCrossSlopeUpper = false,
                LimitHeightLower = false,
                LimitHeightUpper = false,

                LimitSlopeRate = true,
                SlopeDirection = 0.0,
                SlopeRateUpperChangePerCent = data.SlopeRateUpperChangePerCent,
                SlopeRateUpperDistanceMeters = data.SlopeRateUpperDistanceMeters,
                DraftOmniFit = false
            };


            int iters = 0;
            int progressFloor = 0;
            int progressStep = 60;

            string omnifitStage = "Optimizing";
            int omnifitIter = 0;
            int autoDrainIter = 0;

            string phaseText() => $"Phase {iters}/{iterations}: ";

            void outputDebugTime(string task)
            {
                if (_stopwatch != null)
                {
                    _stopwatch.Stop();
                    Console.WriteLine($"PERFORMANCE\t{task}\t{iters}\t{_stopwatch.Elapsed.TotalSeconds}");
                    _stopwatch.Restart();
                }
            }

            // Start with an input layer consisting of unembanked terrain with no imported material.
            var inputPartInfoList = new List<PlaneFitPartInfo>();
            var currentLayerPartInfo = new PlaneFitPartInfo()
            {
                SourcePartLayer = new ControlLayerManagement.Models.ElevationLayerVariables(inputRaster),
            };
            inputPartInfoList.Add(currentLayerPartInfo);

            double lastCutFillRatio = 0;

            MessageBoxResult designFeedbackResponse = MessageBoxResult.None;

            bool continueLoop;

            _stopwatch?.Restart();

            do
            {
                iters++;
                // The first pass uses 0. lastCutFillRatio is never updated inside the loop, so
                // every pass uses 0.
                surfaceDesignParameters.ImportExportVolume = lastCutFillRatio;
                                

                if (inputPartInfoList.Count() == 0)
                {
                    currentLayerPartInfo.SourcePartLayer = new ControlLayerManagement.Models.ElevationLayerVariables(inputRaster);

                    inputPartInfoList.Add(currentLayerPartInfo);
                }


                var partInfoResult = (List<PlaneFitPartInfo>)null;
                omnifitIter = 0;

                bool tryAgain = true;
                bool errorAlreadyShown = false;
                // errorAlreadyShown is reset before every try and never set, so this loop runs
                // once. A NoValidSolutionException on a later pass leaves partInfoResult null.
                while (tryAgain || errorAlreadyShown)
                {
                    designFeedbackResponse = MessageBoxResult.None;

                    tryAgain = false;
                    errorAlreadyShown = false;

                    try
                    {

                        // Run the optimisation code.
                        partInfoResult = PlaneOfBestFitEditor.CreateOmniFitDesign(
                            $"{elevation.RasterName} busting",
                            surfaceDesignParameters,
                            inputPartInfoList,
                            (s, e) =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // Progress is shown on a log scale with base 200000, because the
                                // number of callbacks is unknown. For example, 1999 calls give
                                // log(2000)/log(200000) ≈ 0.62, so 62%. The modulo wraps the value
                                // back to 0 once 200000 calls are passed.
                                int percents = (int)(100 * Math.Log(1 + omnifitIter, 200000)) % 100;
                                string message = $"{omnifitStage} ({percents:0}%)";
                                data.BusyStatus.BusyIndicatorProgressValue =
                                    (int)(progressFloor + 0.001 * percents * progressStep);
                                data.BusyStatus.BusyIndicatorText =
                                        phaseText() + message;
                                omnifitIter++;
                            },
                            data.BusyStatus.CancellationToken);

                        outputDebugTime("Omni-Fit");
                    }
                    catch (NoValidSolutionException)
                    {
                        // Without an earlier pass to fall back on, the failure is passed on.
                        if (iters <= 1)
                        {
                            throw;
                        }
                    }

                }



                // Stop once a later pass no longer yields a changed design.
                if (iters > 1 && (partInfoResult == null || partInfoResult.Count == 0 || partInfoResult[0].Unchanged))
                {
                    break;
                }

                if (partInfoResult?.Count == 1)
                {
                    double[,] grid = partInfoResult.First().BestFitLayer.GridLayer.Grid;
                    // The best-fit grid is written into the current raster before busting. For
                    // passes after the first, this overwrites the previous busted result.
                    inputRaster.Grid = grid;

                    autoDrainIter = 0;

                    inputRaster = BustGilgaisOnce(data, inputRaster, elevation, applyDrainsProgressUpdater: (s, e) =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (e.ProgressPercentage >= 0)
                        {
                            data.BusyStatus.BusyIndicatorProgressValue =
                                (int)(progressFloor + 0.01 * ((double)(30 + e.ProgressPercentage)) * progressStep);
                        }
                        if (e.UserState != null)
                        {
                            data.BusyStatus.BusyIndicatorText =
                                phaseText() + e.UserState.ToString();
                        }
                    },
                        autoDrainProgressUpdater: (s, e) =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            int percents = (int)(100 * Math.Log(1 + autoDrainIter, 200000)) % 100;
                            // Draining takes the range from 10% to 30% of the step (0.1 +
                            // 0.002*100 = 0.3). The drain-application progress after it starts at
                            // 30%.
                            int finalProgress = (int)(progressFloor + (0.1 + 0.002 * percents) * progressStep);
                            data.BusyStatus.BusyIndicatorProgressValue = finalProgress;
                            data.BusyStatus.BusyIndicatorText =
                                    $"{phaseText()}Draining ({percents:0}%)";
                            autoDrainIter++;
                        }).ToFastRaster();

                    prevCutVolume = cutVolume;
                    (cutFillRatio, cutVolume, fillVolume) = GridHelpers.CompareAndGetCutFill(elevation.Grid, inputRaster.Grid, inputRaster.NullValue, 0, 0);
                    
                    // A pass continues while fewer than four passes have run and cut is above 1
                    // (grid depth units times cells, before area). From the third pass on, cut
                    // must also shrink by at least 1% against the previous pass. The first two
                    // passes always continue if cut is non-trivial.
                    continueLoop = iters <= 3
                        && Math.Abs(cutVolume) > 1
                        && (iters <= 2 || Math.Abs(cutVolume) < 0.99 * Math.Abs(prevCutVolume));

                    // The first pass takes 60% of the progress bar, and each later pass takes 20%.
                    // This gives 60 + 20 + 20 = 100 over three passes.
                    progressFloor += progressStep;
                    progressStep = 20;

                }
                else
                {
                    if (designFeedbackResponse == MessageBoxResult.No)
                        break;
                    else
                        throw new InvalidOperationException("Please send this file to SOLRORA with a description of the steps that led to this error.");
                }

            } while (continueLoop);



            // Volumes here are depth sums multiplied by cell area, giving cubic metres. This text
            // replaces the one BustGilgaisOnce set with unit-converted figures.
            data.CutFillRatioText = string.Format("Result cut/fill ratio: {0:F3}\nCut volume: {1:F1}m³\nFill volume: {2:F1}m³",
                cutFillRatio,
                Math.Abs(cutVolume) * elevation.CellArea,
                fillVolume * elevation.CellArea);

            // Return result. At this point we only need the final result grid for generating a raster layer.
            return inputRaster;
        }

        /// <summary>
        /// Creates a new raster with Bust Gilgais drains cut into the source raster.
        /// </summary>
        /// <param name="useSweep">
        /// True: drains sweep through the surface (secant curvature will affect pixels outside the drain isoline)
        /// False: undercut blend (no secant curvature - drain blends into surface exterior, but moves elevations inside the isoline)
        /// </param>
        public static RasterStoreFast CreateDrainsSurface(
            RasterStoreFast elevation,
            IEnumerable<DrainLine> drains,
            out double cutVolume,
            out double fillVolume,
            bool useSweep,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = new CancellationToken()
            )
        {
            var outputRaster = elevation.Clone();

            if (useSweep)
            {
                var sweepLines = new List<SweepLine>();

                foreach (DrainLine drain in drains)
                {
                    var sweepProfiles = new List<SweepProfile>();
                    sweepProfiles.Add(new SweepProfile(drain));

                    var sweepLine = new SweepLine(sweepProfiles, false)
                    {
                        Points = drain.Points.Select(p => p.ToPoint3D()).ToList()
                    };

                    sweepLines.Add(sweepLine);
                }

                var swept = SweepDesign.Apply(outputRaster, sweepLines, null, null, progressUpdater, cancellationToken);
                cutVolume = swept.Item1;
                fillVolume = swept.Item3;
            }
            else
            {
                double totalCutVolume = 0.0;
                double totalFillVolume = 0.0;
                var volumeLock = new object();

                // Making bitmask for each line and determining affected area for user.
                var bitmasksNormalDrains = new ConcurrentBag<(DrainLine drain, BitArray2D affectedArea)>();

                // With no drains, the unchanged clone returns early. It gets no colour table and
                // sends no final progress report.
                if (drains.Count() == 0)
                {
                    cutVolume = 0;
                    fillVolume = 0;
                    return outputRaster;
                }

                progressUpdater?.Invoke(null, new ProgressChangedEventArgs(0, "Outlining drainage"));
                var drainsOutlined = 0;
                var numberOfDrains = drains.Count();
                int pctCompleted = 0;

                Parallel.ForEach(drains,
                    drain =>
                    {
                        // Each drain's affected cells are computed in parallel. ConcurrentBag
                        // allows lock-free adds, but its order is unspecified. This does not
                        // matter, because the per-cell minimum below is order-free.
                        bitmasksNormalDrains.Add((drain, drain.getAffectedPixels(outputRaster, CancellationToken.None)));

                        Interlocked.Increment(ref drainsOutlined);
                        int pct = (drainsOutlined) * 100 / numberOfDrains;
                        if (pct > pctCompleted)
                        {
                            // Outlining only reports 0 to 5. Applying drains then reports 5 to
                            // 100.
                            progressUpdater?.Invoke(null, new ProgressChangedEventArgs((drainsOutlined) * 5 / numberOfDrains, $"Outlining drains ({pct}%)"));
                            pctCompleted = pct;
                        }
                    });

                var maxX = outputRaster.ColumnCount;
                var maxY = outputRaster.RowCount;
                var nullValue = outputRaster.NullValue;
                var count = 0;
                pctCompleted = 0;
                for (int x = 0; x < maxX; x++)
                {
                    // Rows of each column run in parallel. Each (x, y) is written by one thread
                    // only, and the volume totals are guarded by volumeLock.
                    Parallel.For(0, maxY, y =>
                    {
                        Point point = outputRaster.GridPoint2UTM(x, y);

                        double elevationPoint = elevation[x, y];
                        if (elevationPoint != nullValue)
                        {

                            double newElevation = elevationPoint;

                            foreach (var (drain, bitmask) in bitmasksNormalDrains)
                            {
                                if (bitmask[x, y])
                                {
                                    double workingElevation = drain.GetVectorValue(outputRaster, point, elevationPoint, out double workingArbitraryDistanceAlongDrain);
                                    // Where drains overlap, the lowest design elevation wins.
                                    // Drains therefore only ever deepen the surface relative to
                                    // each other.
                                    newElevation = Math.Min(newElevation, workingElevation);
                                }
                            }

                            if (newElevation != elevationPoint)
                            {
                                lock (volumeLock)
                                {
                                    if (newElevation < elevationPoint)
                                    {
                                        totalCutVolume += elevationPoint - newElevation;
                                    }
                                    else
                                    {
                                        totalFillVolume += newElevation - elevationPoint;
                                    }
                                }

                                outputRaster[x, y] = newElevation;
                            }
                        }
                    });

                    if (progressUpdater != null)
                    {
                        count++;
                        int pct = count * 100 / maxX;
                        if (pct > pctCompleted)
                        {
                            progressUpdater.Invoke(null, new ProgressChangedEventArgs(5 + count * 95 / maxX, $"Applying drainage ({pct}%)"));
                            pctCompleted = pct;
                        }
                    }
                }

                //then outputting the result 
                cutVolume = totalCutVolume * outputRaster.CellArea;
                fillVolume = totalFillVolume * outputRaster.CellArea;
            }

            // The colour table is rebuilt from the new elevation range, so the changed drain
            // depths stay visible.
            outputRaster.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(outputRaster);

            progressUpdater?.Invoke(null, new ProgressChangedEventArgs(100, outputRaster));

            return outputRaster;
        }

        /// <summary>
        /// Applies Bust Gilgais in a single operation. This is best kept as a separate function
        /// to facilitate unit testing: explicit datalayers are passed instead of reading from physical controls.
        /// </summary>
        public static RasterStore BustGilgaisOnce(
            BustGilgaisData data,
            RasterStore overrideSource = null,
            RasterStore originalUserSource = null,
            ProgressChangedEventHandler applyDrainsProgressUpdater = null,
            ProgressChangedEventHandler autoDrainProgressUpdater = null
            )
        {
            void outputDebugTime(string task)
            {
                if (_stopwatch != null)
                {
                    _stopwatch.Stop();
                    Console.WriteLine($"PERFORMANCE\t{task}\t\t{_stopwatch.Elapsed.TotalSeconds}");
                    _stopwatch.Restart();
                }
            };


            //loads source elevation
            RasterStoreFast elevation;
            
            if (overrideSource == null)
            {
                elevation = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid").ToFastRaster();

                outputDebugTime("ToFastRaster");
            }
            else
            {
                elevation = overrideSource.ToFastRaster();
            }

            //then generating drain/gilgais layer
            var createDrains = new AutoDrains(elevation.CellWidth)
            {
                SmoothStrength = 0,
                MinDrainDistance = data.MinimumGilgaiWidthMeters,
                MinDrainArea = data.MinimumGilgaiAreaSqMeters,
                MinDrainVolumeM3 = data.MinimumGilgaiVolumeCuMeters,
                MinDrainSlopePercent = data.MinDrainSlopePercent,

                KeepFirstDepressionFillRaster = true
            };

            //calculates drainlines and flow path and pit raster needed for input in sweep function
            IEnumerable<DrainLine> drainLines = createDrains
                .CalculateAutoDrains(elevation, null, autoDrainProgressUpdater);

            // This is the surface with every depression filled, before any drains are cut. It is
            // the fill-side end of the blend.
            var drainsSurface = createDrains.FirstDepressionFillRaster.ToFastRaster();
            double originalFillVolume = createDrains.FirstDepressionFillVolume;
            double originalCutVolume = 0;
            double cutVolume, fillVolume;

            var breached = createDrains.BreachedRaster;

            _stopwatch?.Restart();

            // The sequence is materialized so the parallel profiling below and CreateDrainsSurface
            // work on the same DrainLine objects. Without this, a deferred sequence would rebuild
            // fresh drains and lose the profile settings.
            drainLines = drainLines.ToList();
            var cancellationToken = data.BusyStatus.CancellationToken;
            {
                int pctComplete = 0;
                int drainsDone = 0;
                int drainsCount = drainLines.Count();
                Parallel.ForEach(drainLines, (drain) =>
                {
                    drain.IsRoad = false;
                    drain.DrainBottomWidth = data.BottomWidth;
                    drain.BatterAnglePercentage = data.BatterGrade;

                    if (drain.DrainProfile == null)
                    {
                        drain.SetDrainProfileFromSurface(breached, true, data.MinDrainSlopePercent);
                    }

                    Interlocked.Increment(ref drainsDone);
                    // drainsCount cannot be zero here, because ForEach runs no bodies when the
                    // list is empty.
                    int pct = (drainsDone) * 100 / drainsCount;
                    // The read and write of pctComplete race between threads, so a percentage may
                    // be reported twice or out of order. It only drives progress text.
                    if (pct > pctComplete)
                    {
                        autoDrainProgressUpdater?.Invoke(null, new ProgressChangedEventArgs(100, $"Profiling ({pct}%)"));
                        pctComplete = pct;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                });

            }

            outputDebugTime("Set drain profiles");

            //creates the output layer after gilgais/drains are input.
            RasterStoreFast resultRaster = CreateDrainsSurface(elevation, drainLines, out cutVolume, out fillVolume, false, applyDrainsProgressUpdater, cancellationToken);

            outputDebugTime("Create drained surface");


            var cellArea = elevation.CellArea;

            // Comparing a grid of the user's overarching design with a grid only modified by our routine,
            // allows us to determine the volumes of cut and fill under the user's design.
            double[,] userGrid;
            if (originalUserSource == null)
            {
                userGrid = elevation.Grid;
            }
            else
            {
                // Cut and fill are measured against the user's own grid, not the overriding
                // source. This way the volumes and the ratio reflect the whole change from the
                // user's design.
                userGrid = originalUserSource.GetGrid();
                // since the original raster may differ in empty areas of data but still within the source's extent rectangle,
                // it is a good idea to calculate again here before we do anything else with the drained sourcev olumes.
                (_, originalCutVolume, originalFillVolume) =
                    GridHelpers.CompareAndGetCutFill(userGrid, drainsSurface.Grid, elevation.NullValue, 0, 0);
                originalCutVolume *= cellArea;
                originalFillVolume *= cellArea;

                (_, cutVolume, fillVolume) =
                    GridHelpers.CompareAndGetCutFill(userGrid, resultRaster.Grid, elevation.NullValue, 0, 0);
                cutVolume *= cellArea;
                fillVolume *= cellArea;
            }




            var nullValue = elevation.NullValue;

            // Making sure numbers are positive
            originalCutVolume = Math.Abs(originalCutVolume);
            cutVolume = Math.Abs(cutVolume);

            // Argument 0 is the first depression-fill surface, and argument 1 is the surface with
            // drains cut. The seeker interpolates between these two to reach the target cut/fill
            // ratio.
            var seeker = new CutFillSeeker(
                    data.CutFillRatio,
                    0,
                    Math.Abs(originalCutVolume),
                    originalFillVolume,
                    1,
                    cutVolume,
                    fillVolume);

            var outputRaster = elevation.Clone();
            var geomGrid = resultRaster.Grid;
            var userGeomGrid = drainsSurface.Grid;

            double result_cutVolume = 0, result_fillVolume = 0, achievedRatio;


            double[,] gridWetFront;
            bool continueLoop = true;
            bool lastEstimateOk = true;
            int count = 0;
            do
            {
                count++;
                cancellationToken = data.BusyStatus.CancellationToken;
                cancellationToken.ThrowIfCancellationRequested();

                double valueEst = seeker.EstimateBestArgumentValue();

                // The estimate is clamped to [-0.2, 1.2], so the blend extrapolates at most 20%
                // beyond either end surface. Any clamp ends the loop after this pass, because the
                // linear model is no longer trusted there.
                if (valueEst < -0.2)
                {
                    lastEstimateOk = false;
                    valueEst = -0.2;
                }
                else if (valueEst > 1.2)
                {
                    lastEstimateOk = false;
                    valueEst = 1.2;
                }

                // A weight of 0 returns the depression-filled surface, and a weight of 1 returns the
                // drained surface. Values in between blend the two per cell, and null
                // cells stay null.
                gridWetFront = GridHelpers.InterpolateGrids(geomGrid, userGeomGrid, valueEst, nullValue);

                achievedRatio = GridHelpers.GridToCutFillRatio(
                    GridHelpers.SubtractGrids(gridWetFront, userGrid, nullValue),
                    nullValue, out result_cutVolume, out result_fillVolume, 0);

                // GridToCutFillRatio fills these as per-cell depth sums, so multiplying by cell
                // area gives cubic metres before they are passed to the seeker.
                result_cutVolume *= cellArea;
                result_fillVolume *= cellArea;

                double ratioError = achievedRatio - data.CutFillRatio;
                seeker.AdviseArgumentCutFill(valueEst, result_cutVolume, result_fillVolume);

                // The loop stops when the ratio is within 0.001 of the target or after 6 passes,
                // whichever comes first. The last blend is used even if it misses the target.
                continueLoop = Math.Abs(ratioError) > 0.001 && count < 6;
            } while (continueLoop && lastEstimateOk);


            outputRaster.Grid = gridWetFront;
            // Calculate result statistics.
            var areaSqMeters = outputRaster.ZStatistics.Count * cellArea;



            // First cut volume read-out: always essential, so at least show it.
            var cutText = string.Empty;
            double cutVolumePerArea = Units.CubicMeters2ChosenVolumeUnits(result_cutVolume) / Units.SquareMeters2ChosenAreaUnits(areaSqMeters);
            // The per-area figure is NaN when both volume and area are zero, for example when no
            // cells are counted. In that case the suffix is left out.
            if (double.IsNaN(cutVolumePerArea) == false)
            {
                cutText = $" ({cutVolumePerArea:N1}{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentAreaUnitAbbreviation()})";
            }

            var fillText = string.Empty;
            double fillVolumePerArea = Units.CubicMeters2ChosenVolumeUnits(result_fillVolume) / Units.SquareMeters2ChosenAreaUnits(areaSqMeters);
            if (double.IsNaN(fillVolumePerArea) == false)
            {
                fillText = $" ({fillVolumePerArea:N1}{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentAreaUnitAbbreviation()})";
            }


            data.CutFillRatioText = string.Format("Result cut/fill ratio: {0:F3}\nCut volume: {1}{2}\nFill volume: {3}{4}",
                    achievedRatio,
                    Units.FormatAsChosenVolumeUnits(result_cutVolume, "N1"), cutText,
                    Units.FormatAsChosenVolumeUnits(result_fillVolume, "N1"), fillText);

            outputDebugTime("Balancing/stats");

            // Find min and max to truncate the dynamic range of the raster image.
            double min = double.MaxValue;
            double max = double.MinValue;
            // The colour range comes only from non-null cells. If every cell is null, min stays
            // above max.
            for (int x = 0; x < outputRaster.Grid.GetLength(0); x++)
            {
                for (int y = 0; y < outputRaster.Grid.GetLength(1); y++)
                {
                    var z = outputRaster.Grid[x, y];

                    if (z != nullValue)
                    {
                        min = z < min ? z : min;
                        max = z > max ? z : max;
                    }
                }
            }

            // Main bitmap output
            var resultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(outputRaster, new DataStatistics { Minimum = min, Maximum = max });


            // Show our modified surface in the overlay window.
            if (resultBitmap != null)
            {
                if (data.Editor is OverlayEditor editor && editor.MapControl != null)
                {
                    // Display the raster, and only after that change the opacity, to overcome failing to
                    // show some rasters with a user-set opacity when loading.
                    DispatcherHelper.RunOnUI(() =>
                    {
                        editor.MapControl.AddRasterData(BUSTED_LAYER_NAME, outputRaster.Envelope, resultBitmap);
                        editor.MapControl.SetLayerOpacity(BUSTED_LAYER_NAME, 1);
                    },
                        DispatcherPriority.Send
                        );
                        
                    data.ResultsIn = true;
                }
            }

            outputDebugTime("Preview layer");

            return outputRaster;
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var data = Layer as BustGilgaisData;

            // Changing the source surface makes the stored result and preview invalid.
            if (args.PropertyName == nameof(data.SurfaceLayer))
            {
                // The source layer changed, so we will need to recalc.
                data.ResultRasterStore = null;
                MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowBustGilgaisControls()
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }

        /// <summary>
        /// Called by the control window when loaded, this function saves the
        /// loaded properties in order to show a visual cue regarding whether a property
        /// has been changed by the user.
        /// </summary>
        public void OnLoaded()
        {
            InitializeProperties(Layer as BustGilgaisData,
                nameof(BustGilgaisData.BatterGrade),
                nameof(BustGilgaisData.MinDrainSlopePercent),
                nameof(BustGilgaisData.CutFillRatio),
                nameof(BustGilgaisData.BottomWidth),
                nameof(BustGilgaisData.SlopeRateUpperDistanceMeters),
                nameof(BustGilgaisData.SlopeRateUpperDeflection)
            );
        }

        /// <summary>
        /// Called by the control window when it closes. Cancels any background work
        /// and hides the busy indicator.
        /// </summary>
        public void OnClosing()
        {
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Called to deal with requests to calculate in non-interactive user scenario.
        /// For example if the user edits a direction and then clicks, we trigger
        /// a recalc operation.
        /// </summary>
        public void Calculate()
        {
            // During interactive mode, calculations are automatically triggered
            // and we don't want to double up.
            if (_worker == null)
            {
                var data = Layer as BustGilgaisData;
                data.ResultRasterStore = null;
                MapControl.DeleteRasterLayer(BUSTED_LAYER_NAME);
                Update();
            }
        }


        internal static void LogPerformance(string task)
        {
            if (_stopwatch != null)
            {
                _stopwatch.Stop();
                Console.WriteLine($"PERFORMANCE\t{task}\t\t{_stopwatch.Elapsed.TotalSeconds}");
                _stopwatch.Restart();
            }
        }

        /// <summary>
        /// Helps intelligently adjust the setting of the BustGilgais argument so that the
        /// resulting design produces a cut-to-fill ratio as close to the target as possible.
        /// Given any two cases (argument vs cut vs fill), it interpolates a linear cut and fill curve
        /// as a function of the argument. We then estimate for which value of the argument these
        /// cut and fill curves would reach the target cut-to-fill ratio.
        /// </summary>
        private class CutFillSeeker
        {
            public readonly double cutFillRatio;

            public double argumentValue1;
            public double cutVolume1;
            public double fillVolume1;

            public double argumentValue2;
            public double cutVolume2;
            public double fillVolume2;

            public CutFillSeeker(
                double targetCutFillRatio,
                double argument1, double cut1, double fill1,
                double argument2, double cut2, double fill2)
            {
                cutFillRatio = targetCutFillRatio;
                argumentValue1 = argument1;
                cutVolume1 = cut1;
                fillVolume1 = fill1;
                argumentValue2 = argument2;
                cutVolume2 = cut2;
                fillVolume2 = fill2;
            }

            /// <summary>
            /// This is true when exactly one of the two stored ratios lies below the target, that
            /// is, when the target falls between them.
            /// </summary>
            public bool BracketsTarget() => _ratio1 < cutFillRatio ^ _ratio2 < cutFillRatio;

            public double EstimateBestArgumentValue()
            {
                // Solves cut(a) = ratio * fill(a) on the two straight lines through the stored
                // points. With cut = c0 + cs*a and fill = f0 + fs*a this gives a = (c0 - ratio*f0)
                // / (ratio*fs - cs). Example: points (0, cut 0, fill 100) and (1, cut 200, fill 0)
                // with ratio 1 give cs = 200, fs = -100, so a = (0 - 100) / (-100 - 200) = 1/3,
                // where cut and fill are both about 66.7. If both lines have the same ratio of
                // slopes, the divisor is zero and the result is infinite or NaN.
                return (_cutIntercept - cutFillRatio * _fillIntercept)
                    / (cutFillRatio * _fillSlope - _cutSlope);
            }

            /// <summary>
            /// If the two arguments are equal, these slopes divide by zero and the estimate becomes
            /// infinite or NaN.
            /// </summary>
            private double _cutSlope => (cutVolume2 - cutVolume1) / (argumentValue2 - argumentValue1);
            private double _fillSlope => (fillVolume2 - fillVolume1) / (argumentValue2 - argumentValue1);
            private double _cutIntercept => cutVolume1 - _cutSlope * argumentValue1;
            private double _fillIntercept => fillVolume1 - _fillSlope * argumentValue1;

            private double _ratio1 => cutVolume1 / fillVolume1;
            private double _ratio2 => cutVolume2 / fillVolume2;


            public void AdviseArgumentCutFill(double argumentValue, double cutVolume, double fillVolume)
            {
                // This keeps the point on the same side of the target as the stored point it
                // replaces, so the two points keep bracketing the target. The XOR flips the test
                // when ratio1 is above ratio2, so a point below the target always replaces the one
                // that sat below it. A zero fill gives an infinite or NaN ratio, and the
                // comparison then decides the side in whatever way IEEE rules give.
                if ((cutVolume / fillVolume < cutFillRatio) ^ (_ratio1 > _ratio2))
                {
                    argumentValue1 = argumentValue;
                    cutVolume1 = cutVolume;
                    fillVolume1 = fillVolume;
                }
                else
                {
                    argumentValue2 = argumentValue;
                    cutVolume2 = cutVolume;
                    fillVolume2 = fillVolume;
                }
            }
        }
    }
}
