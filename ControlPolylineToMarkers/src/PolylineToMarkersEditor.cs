/*
 * Computes marker points along the source polyline on a background worker and publishes them as a
 * temporary point overlay in the project's overlay list. Update reads the settings from
 * PolylineToMarkersData and samples each line either at fixed distances along it or through the
 * vertical routine. Its completion handler then turns the points into labelled map points. _worker
 * marks the latest run so stale completions are dropped, and _overlayId tracks the overlay added
 * last so the next run removes it. _isClosing, set by OnClosing, stops a finishing run from adding
 * a layer after the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using ScriptableActions;

namespace ControlPolylineToMarkers
{

    public class PolylineToMarkersEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the map drawing layer that Clear deletes.
        /// </summary>
        public const string POLYGON_LAYER_NAME = "Marker Layer (Temporary)";

        /// <summary>
        /// Set by OnClosing and reset by Update; a completion handler that sees it set discards its
        /// result.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// int.MinValue means no overlay has been created yet; otherwise it holds the Id of the
        /// overlay created by the last completed run.
        /// </summary>
        private int _overlayId = int.MinValue;

        /// <summary>
        /// The most recently started worker; null once it completes.
        /// </summary>
        private BackgroundWorker _worker = null;

        public PolylineToMarkersEditor(MapControl mapper, PolylineToMarkersData layer) : base(mapper, layer) { }

        public PointOverlay ResultRasterStore => (Layer as PolylineToMarkersData).ResultPointOverlay;

        public override MappingCursorType CreateCursor => MappingCursorType.Default;

        public override MappingCursorType EditCursor => MappingCursorType.Default;

        /// <summary>
        /// Runs again on every relevant property change, so several workers can overlap; only the
        /// latest one replaces the layer left by the one before through _overlayId rather than
        /// adding a second one.
        /// </summary>
        public override void Update()
        {
            // Reset so this run's result is not discarded because of a flag left by an earlier
            // OnClosing.
            _isClosing = false;

            var data = Layer as PolylineToMarkersData;
            Clear();
            data.ResultPointOverlay = null;
            // Captured by both handlers: DoWork fills it on a worker thread, and the completion
            // handler reads it after the work has finished.
            List<List<XYZPoint>> outPoints = null;

            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            // busy indication
            data.BusyStatus.ShowBusyIndicator = true;
            data.BusyStatus.BusyIndicatorProgressValue = 0;
            data.BusyStatus.BusyIndicatorText = $"Creating polygon...";

            worker.DoWork += (sender, e) =>
            {
                // When ReverseStartEnd is set, each line is reversed in place, so markers and
                // Count labels start from the other end.
                var lines = data.SourcePolyline.GetPolylines(out List<List<double?>> lineZs);
                if (data.ReverseStartEnd)
                {
                    foreach (var line in lines)
                    {
                        line.Reverse();
                    }
                }

                // Horizontal mode steps along the line by a fixed distance; every other
                // SpacingType value goes to the vertical routine.
                if (data.SpacingType == OrientationTypes.Horizontal)
                {
                    outPoints = calculatePolylinesToMarkersHorizontal(data.SelectedSurfaces, lines, data.MarkerHorizontalSpacing);
                }
                else
                {
                    outPoints = calculatePolylinesToMarkersVertical(data.SelectedSurfaces, lines, data.MarkerVerticalSpacing);
                }
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A newer run has replaced this one; its result and bookkeeping belong to that run.
                if (!ReferenceEquals(_worker, worker))
                    return;

                data.BusyStatus.ShowBusyIndicator = false;

                // Cleared before the early returns below so OnClosing does not try to cancel a
                // finished worker.
                _worker = null;

                if (_isClosing)
                    return;

                // Null when the source had no lines; the overlay from the previous run then stays
                // in the project list.
                if (outPoints == null)
                    return;

                PointOverlay layer = null;
                // Removes the overlay from the previous run so reruns replace it instead of
                // stacking. layer is set back to null, so a fresh overlay with a new Id is always
                // created below.
                if (_overlayId > int.MinValue)
                {
                    var layerEx = data.ProjVars.OverlayLayers.Where((l) => l.Id == _overlayId && l is PointOverlay).FirstOrDefault();
                    if (layerEx != null)
                    {
                        layer = layerEx as PointOverlay;
                        data.ProjVars.OverlayLayers.Remove(layer);
                        if (layer != null)
                        {
                            layer.Clear();
                            layer = null;
                        }
                    }
                }

                if (layer == null)
                {
                    layer = new PointOverlay()
                    {
                        IsTemporaryLayer = true,
                        IsActive = true
                    };
                    _overlayId = layer.Id;
                }

                if (layer != null)
                {
                    layer.Clear();
                    List<Point> linePoints = new List<Point>();
                    List<string> measures = new List<string>();
                    foreach (List<XYZPoint> sublist in outPoints)
                    {
                        // Restarts for each line, so two lines of three markers are labelled 1, 2,
                        // 3, 1, 2, 3.
                        int counter = 0;
                        foreach (var xyzPoint in sublist)
                        {
                            counter++;
                            string measurement = String.Empty;
                            if (data.LabelType == MarkerLabelTypes.Measurement)
                            {
                                // Z is converted from meters and formatted with two decimals, so a
                                // converted value of 3.14159 shows as 3.14 followed by the unit
                                // abbreviation.
                                measurement = Units.Meters2ChosenLengthUnits(xyzPoint.Z).ToString("F2") + Units.CurrentLengthUnitAbbreviation();
                            }
                            else if (data.LabelType == MarkerLabelTypes.Count)
                            {
                                measurement = counter.ToString();
                            }

                            // Points and labels are added in step, so index i of measures labels
                            // index i of linePoints.
                            linePoints.Add(new Point(xyzPoint.X, xyzPoint.Y));
                            measures.Add(measurement);
                        }
                    }

                    data.ShowNoMarkWarningMessage = false;
                    // The overlay joins the project list, at the front, only when it has points.
                    // Otherwise it is never added, and _overlayId holds an Id that matches nothing
                    // on the next run.
                    if (linePoints.Count > 0)
                    {
                        layer.AddItems(linePoints, measures);
                        data.ProjVars.OverlayLayers.Insert(0, layer);
                    }
                    else 
                    {
                        // The warning is raised only in vertical mode; an empty horizontal result
                        // shows nothing.
                        if (data.SpacingType == OrientationTypes.Vertical)
                        {
                            data.ShowNoMarkWarningMessage = true;
                        }
                    }
                    
                }
            };

            // Recorded before starting so the completion handler's reference check identifies this
            // as the current run.
            _worker = worker;
            worker.RunWorkerAsync();
        }

        public override void Clear()
        {
            // Removes only the named drawing layer; overlays added to OverlayLayers are left
            // alone.
            MapControl.DeleteDrawingLayer(POLYGON_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                // Each of these properties reruns Update, which starts a new worker even if one is
                // still running.
                case nameof(PolylineToMarkersData.MarkerVerticalSpacing):
                case nameof(PolylineToMarkersData.MarkerHorizontalSpacing):
                case nameof(PolylineToMarkersData.SpacingType):
                case nameof(PolylineToMarkersData.LabelType):
                case nameof(PolylineToMarkersData.ReverseStartEnd):
                    Update();
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowPolylineToMarkers
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }

        /// <summary>
        /// Called from the window's Closing handler and from its OK and Cancel buttons. It sets a
        /// flag, requests cancellation and hides the busy indicator, so calling it twice has the
        /// same effect as calling it once.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;

            if (_worker != null)
            {
                // CancelAsync only sets CancellationPending. The result is actually discarded
                // through _isClosing in the completion handler.
                _worker.CancelAsync();
            }

            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Samples each line at 0, distance, 2×distance and so on, while not past its length; a
        /// 250-long line with spacing 100 gives markers at 0, 100 and 200. Each marker takes Z from
        /// the first surface with a valid elevation there, otherwise 0. Returns null for a null or
        /// empty line list.
        /// </summary>
        private List<List<XYZPoint>> calculatePolylinesToMarkersHorizontal(List<ElevationLayerVariables> layers, List<List<Point>> trackLines, double distance)
        {
            if (trackLines == null || trackLines.Count == 0)
                return null;

            // Spacing below 1 is raised to 1, which also keeps a zero or negative spacing from
            // looping forever.
            if (distance < 1)
                distance = 1;

            var outListLines = new List<List<XYZPoint>>();
            foreach (var trackLine in trackLines)
            {
                var lineLength = PolyLineUtils.LengthOfPolyline(trackLine);
                double cumulativeDistance = 0;
                var outList = new List<XYZPoint>();
                while (cumulativeDistance <= lineLength)
                {
                    var location = PolyLineUtils.PointAtDistanceAlongLine(trackLine, cumulativeDistance);
                    bool added = false;
                    foreach (var layer in layers)
                    {
                        var elevationAtPoint = layer.GetElevation(location);
                        if (elevationAtPoint.HasValue && elevationAtPoint != layer.GridLayer.NullValue)
                        {
                            outList.Add(new XYZPoint(location.X, location.Y, elevationAtPoint.Value));
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        outList.Add(new XYZPoint(location.X, location.Y, 0));
                    }

                    cumulativeDistance += distance;
                }

                if (outList.Count > 0)
                {
                    outListLines.Add(outList);
                }
            }

            return outListLines;
        }

        private static List<List<XYZPoint>> calculatePolylinesToMarkersVertical(List<ElevationLayerVariables> layers, List<List<Point>> trackLines, double height)
        {
            // Returns the elevation of the first surface whose value is not its NullValue, or null
            // when none has one; the vertical routine receives this as its elevation lookup.
            Func<Point, double?> getElevation = (location) =>
            {
                foreach (var layer in layers)
                {
                    var elevationAtPoint = layer.GetElevation(location);

                    if (elevationAtPoint.HasValue && elevationAtPoint != layer.GridLayer.NullValue)
                    {
                        return elevationAtPoint;
                    }
                }

                return null;
            };

            if (trackLines == null || trackLines.Count == 0)
                return null;

            var outListLines = new List<List<XYZPoint>>();
            foreach (var trackLine in trackLines)
            {
                // Lines for which the routine returns null or no points are left out of the
                // result.
                var outList = PolyLineUtils.PolylineToMarkersVertical(trackLine, height, getElevation);
                if (outList != null && outList.Count > 0)
                {
                    outListLines.Add(outList);
                }
            }

            return outListLines;
        }
    }
}
