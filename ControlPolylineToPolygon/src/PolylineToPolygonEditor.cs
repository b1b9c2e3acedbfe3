/*
 * Recomputes the polygon for a PolylineToPolygonData layer on a BackgroundWorker. The worker
 * offsets each source polyline with Clipper. On completion it stores the polygons in the layer's
 * ResultPolygonOverlay and draws them on a temporary drawing layer. Update can be started by the
 * window or by width and end-style changes. _worker always refers to the newest run, so results
 * from superseded runs are dropped. _isClosing, set by OnClosing, stops a late completion from
 * drawing after the window has begun closing.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using Clipper = ClipperLib.Clipper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;

namespace ControlPolylineToPolygon
    {
    public class PolylineToPolygonEditor : OverlayEditor
        {
        public const string POLYGON_LAYER_NAME = "Polygon Layer (Temporary)";

        /// <summary>
        /// Shared between OnClosing and the completion handler. Update clears it so that a fresh
        /// run can draw again.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// The newest worker only. The completion handlers of older workers compare against it and
        /// return.
        /// </summary>
        BackgroundWorker? _worker = null;
        
        public PolylineToPolygonEditor(Mapper.MapControl mapper, PolylineToPolygonData layer) :
                base(mapper, layer)
            {
            }

        /// <summary>
        /// Is null before a run finishes and during each new run, because Update resets the result
        /// first.
        /// </summary>
        public PolygonOverlay ResultRasterStore
            {
            get { return ((PolylineToPolygonData)Layer).ResultPolygonOverlay!; }
            }
        
        public override MappingCursorType CreateCursor
            {
            get { return MappingCursorType.Default; }
            }
        
        public override MappingCursorType EditCursor
            {
            get { return MappingCursorType.Default; }
            }
        
        public override void Update()
            {
            _isClosing = false;
            PolylineToPolygonData? data = Layer as PolylineToPolygonData;

            // Removes the previous drawing and result, so a stale polygon is not shown while the
            // new one is computed.
            Clear();
            data!.ResultPolygonOverlay = null;

            List<List<Point>>? results = null;

            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            data.BusyStatus.ShowBusyIndicator = true;
            data.BusyStatus.BusyIndicatorProgressValue = 0;
            data.BusyStatus.BusyIndicatorText = "Creating polygon...";
            worker.DoWork += (sender, e) =>
                {
                // Runs on a worker thread and reads the layer's properties there. The second
                // output of GetPolylines is discarded.
                var polylines = data.SourcePolyline!.GetPolylines(out var _);
                // Half the width is passed because Clipper offsets each side of the line. A width
                // of 10 becomes an offset of 5.
                results = calculatePolylinesToPolygons(polylines, data.PolygonWidth / 2, data.PolygonTruncateEnds);
                };
            worker.RunWorkerCompleted += (sender, e) =>
                {
                // A run replaced by a later Update returns here without touching the busy
                // indicator, which the newer run now owns.
                if (_worker != worker)
                    return;
                data.BusyStatus.ShowBusyIndicator = false;

                _worker = null;
                if (_isClosing)
                    return;
                
                // results stays null when the source had no polylines or when DoWork threw before
                // assigning it.
                if (results == null)
                    return;
                
                data.ResultPolygonOverlay = new PolygonOverlay(results) { ShowAngles = false, ShowDistances = false };

                MapControl.AddDrawingLayer(POLYGON_LAYER_NAME);
                foreach (var poly in results)
                    {
                    // Clipper returns polygons without a repeated first point, so the first point
                    // is appended to close the ring. A 4-point polygon becomes a 5-point polyline.
                    List<Point> pts = new(poly.Count + 1);
                    pts.AddRange(poly);
                    pts.Add(poly[0]);
                    // A new Guid gives each shape on the layer a unique name.
                    MapControl.SetPolygonFromPolyLine(POLYGON_LAYER_NAME, new Shapes.ShapePolyLine(pts.ToArray(), Colors.Blue, 2, DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, "poly-" + Guid.NewGuid().ToString()));
                    }
                };

            // _worker is replaced before RunWorkerAsync, so the completion check already matches
            // this run.
            _worker?.CancelAsync();
            _worker = worker;
            worker.RunWorkerAsync();
            }
        
        public override void Clear()
            {
            MapControl.DeleteDrawingLayer(POLYGON_LAYER_NAME);
            }
        
        protected override void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
            base.OnLayerPropertyChanged(sender, args);
            // Only width and end-style changes start a recompute. Changes to SourceLayer or
            // SelectedSurface do not.
            switch (args.PropertyName)
                {
                case "PolygonWidth":
                case "PolygonTruncateEnds":
                    Update();
                    break;
                }
            }
        
        public override Window CreateControlWindow()
            {
            return new WindowPolylineToPolygon()
                {
                DataContext = Layer,
                Owner = ParentWindow
                };
            }

        /// <summary>
        /// The window calls this from its OK, Close and Closing handlers.
        /// </summary>
        public void OnClosing()
            {
            _isClosing = true;
            _worker?.CancelAsync();        // Stop the background process
            Layer.BusyStatus.ShowBusyIndicator = false;
            }

        /// <summary>
        /// Returns null for null or empty input. Otherwise coordinates are scaled by 100 and
        /// rounded because Clipper works on integers, so two decimals survive. For example, (3.456,
        /// 2.1) becomes (346, 210) and comes back as (3.46, 2.1).
        /// </summary>
        List<List<Point>>? calculatePolylinesToPolygons(List<List<Point>> trackLines, double offset, bool truncateEnds)
            {
            const double scaleFactor = 100;

            if (trackLines == null || trackLines.Count == 0)
                return null;
            
            // Offsets below 1 are raised to 1, so the band is never narrower than 2 units.
            if (offset < 1)
                offset = 1;
    
            // Scale input up to preserve decimal digits
            List<List<ClipperLib.IntPoint>> subj = new List<List<ClipperLib.IntPoint>>(trackLines.Count);
            foreach (var track in trackLines)
                subj.Add(track.Select(p => new ClipperLib.IntPoint(Math.Round(scaleFactor * p.X, 0, MidpointRounding.AwayFromZero), Math.Round(scaleFactor * p.Y, 0, MidpointRounding.AwayFromZero))).ToList());

            // Output
            List<List<ClipperLib.IntPoint>> solution = new List<List<ClipperLib.IntPoint>>();

            // Do the offset - 0.25 relates to arbitrary precision
            ClipperLib.ClipperOffset co = new ClipperLib.ClipperOffset(2, 0.25);
            // Corners use miter joins with the miter limit of 2 given above. Per Clipper, corners
            // whose miter would exceed twice the offset are squared off.
            foreach (var track in subj)
                co.AddPath(track, ClipperLib.JoinType.jtMiter, truncateEnds ? ClipperLib.EndType.etOpenButt : ClipperLib.EndType.etOpenSquare);

            // The offset is scaled by the same factor as the coordinates. An offset of 5 becomes
            // 500 integer units.
            co.Execute(ref solution, offset * scaleFactor);

            // Convert the output back into Points
            List<List<Point>> polys = new(solution.Count);
            // Dividing by the scale factor maps the integer results back to map units.
            foreach (var poly in solution)
                polys.Add(poly.Select(p => new Point(p.X / scaleFactor, p.Y / scaleFactor)).ToList());

            return polys;
            }
        }
    }
