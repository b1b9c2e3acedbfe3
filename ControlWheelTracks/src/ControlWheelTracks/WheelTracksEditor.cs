/*
 * Builds a temporary raster showing a selected elevation surface with wheel tracks cut into it.
 * Update starts a background worker. Where needed, the worker derives track lines from a guide
 * polyline or from AB lines, picking a surface if none is selected, and clips them to that
 * surface. It then gathers every grid cell within the track width of the lines and lowers those
 * cells by the track depth in a copy of the grid. The completion handler stores the result on the
 * layer data and adds it to the map, while _worker and _isClosing let a newer Update or OnClosing
 * stop an older run from publishing.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using ControlWheelTracks;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ControlWheelTracks
{
   public class WheelTracksEditor : OverlayEditor
   {
      /// <summary>
      /// Set by OnClosing and cleared at the start of Update. It is read by the completion handler
      /// and by Update(bool).
      /// </summary>
      private volatile bool _isClosing;
      /// <summary>
      /// Used both as the map raster layer name for the add, delete and opacity calls and as the
      /// name of the result RasterStore.
      /// </summary>
      public const string  WHEELTRACKS_LAYER_NAME = "Wheel Tracks Layer (Temporary)" ;
      public WheelTracksEditor(MapControl mapper, WheelTracksData layer) : base(mapper, layer)
      { }

      public RasterStore ResultRasterStore
      {
         get { return (((WheelTracksData)this.Layer).ResultRasterStore); }
      }

      public override MappingCursorType CreateCursor
      {
         get
         {
            return MappingCursorType.Default;
         }
      }

      public override MappingCursorType EditCursor
      {
         get
         {
            return MappingCursorType.Default;
         }
      }
      /// <summary>
      /// The most recently started worker; a completion whose worker is no longer this one belongs
      /// to a superseded run and is ignored.
      /// </summary>
      private BackgroundWorker _worker;
      /// <summary>
      /// Discards the current result and map layer, then recomputes on a background thread. Track
      /// lines and the selected surface cached on the layer data are reused unless they are null.
      /// </summary>
      public override void Update()
      {
         _isClosing = false;
         var data = this.Layer as WheelTracksData;
         Clear();
         // Results are nulled first so nothing reads the previous run's raster while this one is
         // in progress.
         data.ResultRasterStore = null;
         data.ResultBitmap = null;
         // Shared by both handlers: DoWork writes it and the completion handler reads it. It stays
         // null when DoWork returns early.
         RasterStore resultSurface = null;
         var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
         data.BusyStatus.ShowBusyIndicator = true;
         data.BusyStatus.BusyIndicatorProgressValue = 0;
         data.BusyStatus.BusyIndicatorText = "Creating wheel tracks...";
         worker.DoWork += delegate (object sender, DoWorkEventArgs e)
         {
               // Track lines are rebuilt only when absent, for example after Update(true) clears
               // them.
               if (data.TrackLines == null)
            {
               data.TrackLines = createTracksFromGuide();
            }
            // Returning here leaves resultSurface null, so the completion handler adds no layer.
            if (data.TrackLines == null || data.TrackLines.Count == 0 || data.SelectedSurface == null )
            {
               return;
            }

            resultSurface = calculateWheelTracks(data.SelectedSurface, data.TrackLines, data.TrackWidth, data.TrackDepth);
         };
         worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
         {
            // A newer Update has replaced _worker, so this stale run leaves the busy indicator and
            // _worker to the newer one.
            if (_worker != worker) return;
            data.BusyStatus.ShowBusyIndicator = false;
            _worker = null;
            if (_isClosing) return; // we have a BusyStatus indicator on the window, and the window is now dead
            if (resultSurface == null) return;
            data.ResultRasterStore = resultSurface;
            // The raster is placed at the result's envelope, which calculateWheelTracks copies
            // from the source grid layer.
            data.ResultBitmap = MapLib.BitmapHelpers.CreateBitmapUsingContinuousColors(resultSurface);
            MapControl.AddRasterData(WHEELTRACKS_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
            this.MapControl.SetLayerOpacity(WHEELTRACKS_LAYER_NAME, data.Opacity / 100);

         };
         // Assigned before RunWorkerAsync so the identity check in the completion handler matches
         // this worker.
         _worker = worker;
         worker.RunWorkerAsync();
      }

      /// <summary>
      /// When surfacesChanged is true, both the selected surface and the track lines clipped to it
      /// are cleared, so Update picks a surface again and rebuilds the lines. Nothing happens once
      /// closing has started.
      /// </summary>
      public void Update(bool surfacesChanged)
      {
         if (this._isClosing) return;
         var data = this.Layer as WheelTracksData;
         if (surfacesChanged)
         {
            data.SelectedSurface = null;
            data.TrackLines = null;
         }
         this.Update();
      }

      /// <summary>
      /// Removes the temporary raster layer; Update calls this before every recomputation.
      /// </summary>
      public override void Clear()
      {
         this.MapControl.DeleteRasterLayer(WHEELTRACKS_LAYER_NAME);
      }
      
      /// <summary>
      /// Only Opacity is handled here; it is pushed straight to the existing raster layer with the
      /// same scaling Update uses.
      /// </summary>
      protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
      {
         WheelTracksData layer = (this.Layer as WheelTracksData);
         base.OnLayerPropertyChanged(sender, args);
         if (args.PropertyName == "Opacity")
         {
            this.MapControl.SetLayerOpacity(WHEELTRACKS_LAYER_NAME, layer.Opacity / 100);
         }
      }


      public override System.Windows.Window CreateControlWindow()
      {
         // The window binds directly to the layer data and is owned by the editor's parent window.
         return new WindowWheelTracks { DataContext = this.Layer, Owner = this.ParentWindow };
      }
      /// <summary>
      /// Marks the editor as closing so a pending completion adds no layer, requests cancellation
      /// of the running worker, and hides the busy indicator at once.
      /// </summary>
      public void OnClosing()
      {
         _isClosing = true;
         if( _worker !=null)
         {
            _worker.CancelAsync();
         }
         this.Layer.BusyStatus.ShowBusyIndicator = false;
      }

      #region wheel track stuff


      /// <summary>
      /// SourcePolyline takes priority. Otherwise SourceABLines is used even when null, and that
      /// overload then shows a message and returns null.
      /// </summary>
      private List<TrackLine> createTracksFromGuide()
      {
         var layerData = this.Layer as WheelTracksData;
         if( layerData.SourcePolyline != null)
         {
            return CreateTracksFromGuide(layerData.SourcePolyline);
         }
         return CreateTracksFromGuide(layerData.SourceABLines);
      }
      /// <summary>
      /// Picks a surface if none is selected and splits the overlay into one point list per
      /// polyline. Each list is clipped to the surface and the result is cached on the layer data.
      /// Returns null after showing a message when the overlay or the surface is missing.
      /// </summary>
      public List<TrackLine> CreateTracksFromGuide(PolylineOverlay polylineLayer)
      {
         var data = this.Layer as WheelTracksData;
         if( polylineLayer == null )
         {
            System.Windows.MessageBox.Show("Failed to find Poly line");
            return null;
         }


         if (data.SelectedSurface == null)
         {
            int bestSurfaceIndex;
            // Vertices are densified with midpoints before the best-surface search, so n vertices
            // give it 2n-1 sample points.
            var bestSurface = ElevationLayerVariables.FindBestSurface(InsertMidPoints(polylineLayer.Vertices), data.ProjVars.ElevationLayers, out bestSurfaceIndex);
            data.SelectedSurface = bestSurface;
         }
         if (data.SelectedSurface == null)
         {
            System.Windows.MessageBox.Show("Failed to find surface" + System.Environment.NewLine + "Please activate the original surface that you want to add wheel tracks to.");
            return null;
         }
         // we are going to convert the polyline into a set of polylines
         // if some of the line are off the surface, the polyline will break
         var polylines = new List<List<System.Windows.Point>>();
         // One point list per entry in PolylineIndices; each is clipped independently later.
         int numLines = polylineLayer.PolylineIndices.Count;
         for( int j=0; j< numLines; j++)
         {
            polylines.Add(polylineLayer.GetPolylinePoints(j,false));
         }
         var trackLInes = CreateTrackLinesFromData(polylines);
         data.TrackLines = trackLInes;
         return trackLInes;
      }

      /// <summary>
      /// Same flow as the polyline overload, except that AB lines are first filtered to those
      /// touching a surface. The surface search then uses the touching points that AdjustABLines
      /// returns.
      /// </summary>
      public List<TrackLine> CreateTracksFromGuide(ABLinesOverlay abLinesLayer)
      {
         var data = this.Layer as WheelTracksData;
         if (abLinesLayer == null)
         {
            System.Windows.MessageBox.Show("Failed to find line layer");
            return null;
         }
         // only keep AB lines that cross at least one of the surfaces

         var lines = abLinesLayer.GetLines();
         var allSurfaceIntersectionPoints = AdjustABLines(lines);
         if (data.SelectedSurface == null)
         {
            int bestSurfaceIndex;
            var bestSurface = ElevationLayerVariables.FindBestSurface(allSurfaceIntersectionPoints, data.ProjVars.ElevationLayers, out bestSurfaceIndex);
            data.SelectedSurface = bestSurface;
         }
         if (data.SelectedSurface == null)
         {
            System.Windows.MessageBox.Show("Failed to find surface" + System.Environment.NewLine + "Please activate the original surface that you want to add wheel tracks to.");
            return null;
         }
         var polylines = new List<List<System.Windows.Point>>();
         foreach (var line in lines)
         {
            // Only the first two points of each remaining AB line form its polyline.
            polylines.Add(new List<System.Windows.Point> { line[0], line[1] });
         }
         var trackLInes = CreateTrackLinesFromData(polylines);
         data.TrackLines = trackLInes;
         return trackLInes;
      }
      /// <summary>
      /// Filters lines in place, keeping their order. A line is kept if either end point lies over
      /// a surface, or else if a walk from line[0] toward line[1] in steps of 1 unit finds a point
      /// over one. Returns those on-surface end points and first walk hits for use in choosing a
      /// surface.
      /// </summary>
      public List<System.Windows.Point> AdjustABLines( List<Point[]> lines)
      {
         var allSurfaceIntersectionPoints = new List<System.Windows.Point>();
         var data = this.Layer as WheelTracksData;
         var someLines = new List<Point[]>(); // lines that are still intresting
         double? elev1, elev2;
         foreach (var line in lines)
         {
            ElevationLayerVariables el;
            elev1 = data.GetSurfaceUnder(line[0], out el);
            elev2 = data.GetSurfaceUnder(line[1], out el);
            if (elev1.HasValue)
            {
               allSurfaceIntersectionPoints.Add(line[0]);
            }
            if (elev2.HasValue)
            {
               allSurfaceIntersectionPoints.Add(line[1]);
            }
            if (elev1.HasValue || elev2.HasValue)
            {
               someLines.Add(line); // keep this line
            }
            else
            {
               // check the rest of the line
               bool foundIt = false;
               var diff_x = line[1].X - line[0].X;
               var diff_y = line[1].Y - line[0].Y;
               // A zero-length line with neither point over a surface is dropped.
               if (diff_x == 0 && diff_y == 0) continue; // this is not a line
               var theta = Math.Atan2(diff_y, diff_x);
               var distLine = Math.Sqrt(diff_x* diff_x + diff_y* diff_y);
               var pixelSize = 1.0;
               diff_x = pixelSize * Math.Cos(theta);
               diff_y = pixelSize * Math.Sin(theta);
               // For (0,0) to (3,4) the length is 5 and each step is (0.6,0.8), so the samples are
               // (0.6,0.8), (1.2,1.6), (1.8,2.4) and (2.4,3.2). line[1] itself was already tested
               // above.
               var testPt = new Point(line[0].X + diff_x, line[0].Y + diff_y);
               for (double dist=pixelSize; dist<distLine; dist+=pixelSize)
               {
                  elev1 = data.GetSurfaceUnder(testPt, out el);
                  if (elev1.HasValue)
                  {
                     allSurfaceIntersectionPoints.Add(testPt);
                     foundIt = true;
                     break;
                  }
                  testPt.X += diff_x;
                  testPt.Y += diff_y;
               }
               if (foundIt)
               {
                  someLines.Add(line); // keep this line
               }
            }
         }
         // The caller's list is replaced by the kept lines, so the caller sees the filtered set
         // after this returns.
         lines.Clear();
         foreach( var line in someLines)
         {
            lines.Add(line);
         }
         return allSurfaceIntersectionPoints;
      }

      /// <summary>
      /// Returns the input unchanged (the same instance, or null) when there are fewer than two
      /// points. Otherwise it inserts a midpoint between each pair, so (0,0),(2,2),(4,0) becomes
      /// (0,0),(1,1),(2,2),(3,1),(4,0).
      /// </summary>
      public static List<Point> InsertMidPoints(List<Point> points)
      {
         if (points == null || points.Count < 2) return points;
         List<Point> result = new List<Point>();
         for (int i = 0; i < points.Count - 1; i++)
         {
            result.Add(points[i]);
            Point midPoint = new Point((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2);
            result.Add(midPoint);
         }
         result.Add(points[points.Count - 1]);
         return result;
      }
      

      /// <summary>
      /// Empty inputs and polylines that clip to nothing are skipped, so the output can be shorter
      /// than the input and its indices need not match.
      /// </summary>
      public List<TrackLine> CreateTrackLinesFromData( List<List<System.Windows.Point>> polylines)
      {
         var data = this.Layer as WheelTracksData;
         var trackLines = new List<TrackLine>();
         for (int i = 0; i < polylines.Count; i++)
         {
            var polyline = polylines[i];
            if (polyline.Count == 0) continue; // this is a bad polyline
            double startClipped;
            double endClipped;
            var clippedPolyline = ClipPolyline(polyline, data.SelectedSurface, out startClipped, out endClipped);
            if (clippedPolyline != null && clippedPolyline.Count != 0)
            {
               var trackLine = new TrackLine { Points = clippedPolyline, StartClipped = startClipped, EndClipped = endClipped };
               trackLines.Add(trackLine);
            }
         }
         return trackLines;
      }
      /// <summary>
      /// Clips each segment with surface.ClipLine and joins the kept pieces into one list; a single
      /// point is kept only if the surface has an elevation there. The out values record how much
      /// was trimmed from the first and last segments, which TrackLine.AllPoints later uses to
      /// extend the track again.
      /// </summary>
      public static List<Point> ClipPolyline(List<Point> polyline, ElevationLayerVariables surface, out double startClipped, out double endClipped)
      {
         startClipped = 0;
         endClipped = 0;
         var clippedPolyline = new List<Point>();
         if (polyline.Count == 1)
         {
            var pt = polyline[0];
            if (surface.GetElevation(pt, true).HasValue)
            {
               clippedPolyline.Add(pt);
            }
           
         }
         else
         {
            Point clippedPt1;
            Point clippedPt2;
            for (int i = 0; i < polyline.Count - 1; i++)
            {
               var pt1 = polyline[i];
               var pt2 = polyline[i + 1];
               var result = surface.ClipLine(pt1, pt2, out clippedPt1, out clippedPt2);
               // Segments with a negative result add nothing, and a skipped first or last segment
               // leaves its clipped distance at 0.
               if (result >= 0)
               {
                  bool isStartOfLine = i == 0;
                  bool isEndOfLine = i == polyline.Count - 2;
                  // Segment 0 adds both clipped points, while later segments add their start only
                  // when bit 1 is set, so consecutive segments do not repeat a shared point. With
                  // every result 0, segments A-B and B-C give three points, not four.
                  if (isStartOfLine || ((result & 1) > 0))
                  {// we are keeping the first point, or the we are starting to draw
                     if (isStartOfLine && ((result & 1) > 0))
                     {
                        startClipped = GeoCalcs.Distance(pt1, clippedPt1);
                     }
                     clippedPolyline.Add(clippedPt1);
                  }
                  clippedPolyline.Add(clippedPt2);
                  // Bit 2 on the final segment records the distance between the original last
                  // point and its clipped end.
                  if (isEndOfLine && ((result & 2) > 0))
                  {
                     endClipped = GeoCalcs.Distance(pt2, clippedPt2);
                  }
                  
               }
            }
         }
         return clippedPolyline;
      }
      /// <summary>
      /// Runs one parallel task per track line over AllPoints, so the trimmed ends are buffered
      /// too. Each non-zero-length segment adds a band along its length, a disc at its end and, for
      /// segment 0, a disc at its start. The dictionary acts as a concurrent set, so a cell hit
      /// several times appears once, in no set order.
      /// </summary>
      private List<Point<int>> getPolylineBufferPixels(List<TrackLine> trackLines, double width, Rect envelope, double pixelWidth)
      {
         var allGridPixels = new ConcurrentDictionary<Point<int>, byte>();
         Parallel.For(0, trackLines.Count, index =>
         {
            var line = trackLines[index];
            var points = line.AllPoints;
            for (int i = 0; i < points.Count - 1; i++)
            {
               // A zero-length segment is skipped along with its discs; if it is segment 0, no
               // start disc is drawn.
               if (points[i].X == points[i + 1].X && points[i].Y == points[i + 1].Y) continue;
               if (i == 0)
               {
                  var cirleSegmentPixels = getFilledCirclePixels(points[i], width, envelope, pixelWidth);
                  for (int k = 0; k < cirleSegmentPixels.Count; k++)
                  {
                     if (!allGridPixels.ContainsKey(cirleSegmentPixels[k]))
                     {
                        allGridPixels.TryAdd(cirleSegmentPixels[k], 0); // add this location to the hash
                     }
                  }
               }
               var segmentPixels = getLineBufferPixels(points[i], points[i + 1], width, envelope, pixelWidth);
               for (int j = 0; j < segmentPixels.Count; j++)
               {
                  if (!allGridPixels.ContainsKey(segmentPixels[j]))
                  {
                     allGridPixels.TryAdd(segmentPixels[j], 0); // add this location to the hash
                  }
               }
               var cirleSegmentPixels2 = getFilledCirclePixels(points[i + 1], width, envelope, pixelWidth);
               for (int k = 0; k < cirleSegmentPixels2.Count; k++)
               {
                  if (!allGridPixels.ContainsKey(cirleSegmentPixels2[k]))
                  {
                     allGridPixels.TryAdd(cirleSegmentPixels2[k], 0); // add this location to the hash
                  }
               }
            }
         });
         return new List<Point<int>>(allGridPixels.Keys);
      }

      /// <summary>
      /// Returns grid locations of cells whose centres lie within radius of centerPoint. Each
      /// bounding edge is snapped to the centre of the cell containing it, with cell edges on
      /// multiples of pixelWidth: at pixelWidth 1, both 2.3 and 2.7 become 2.5. For centre (10,10),
      /// radius 1 and pixelWidth 1, candidate centres run from 8.5 to 10.5, and only the four at
      /// 9.5 and 10.5 pass.
      /// </summary>
      private List<Point<int>> getFilledCirclePixels(Point centerPoint, double radius, Rect envelope, double pixelWidth)
      {
         var result = new List<Point<int>>();
         double dist;
         var radiusSquared = radius * radius;
         var left = (centerPoint.X - radius);
         var top = (centerPoint.Y - radius);
         var right = centerPoint.X + radius;
         var bottom = centerPoint.Y + radius;

         var ymin = Math.Round((top) / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
         ymin = ymin + ((top - ymin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
         var ymax = Math.Round((bottom) / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
         ymax = ymax + ((bottom - ymax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
         // An edge outside the envelope is pulled in by one cell only; calculateWheelTracks
         // bounds-checks every location returned.
         if (ymin < envelope.Y) ymin += pixelWidth;
         if (ymax > envelope.Y + envelope.Height) ymax -= pixelWidth;

         var xmin = Math.Round((left) / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
         xmin = xmin + ((left - xmin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
         var xmax = Math.Round((right) / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
         xmax = xmax + ((right - xmax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
         if (xmin < envelope.X) xmin += pixelWidth;
         if (xmax > envelope.X + envelope.Width) xmax -= pixelWidth;

         // Convert.ToInt32 rounds, which absorbs floating-point error in the cell counts; the
         // loops then cover numX+1 by numY+1 cells.
         int numY = Convert.ToInt32((ymax - ymin) / pixelWidth);
         int numX = Convert.ToInt32((xmax - xmin) / pixelWidth);
         // loop on the cells inside the bounding square
         for (int col = 0; col < numX + 1; col++)
         {
            var x = xmin + col * pixelWidth;
            for (int row = 0; row < numY + 1; row++)
            {
               var y = ymin + row * pixelWidth;
               var point = new Point(x, y);
               dist = GeoCalcs.DistanceSquared(centerPoint, point);
               if (dist <= radiusSquared)
               {
                  result.Add(GridHelpers.GetGridLocation(envelope, pixelWidth, point));
               }
            }
         }
         return result;
      }
      /// <summary>
      /// Returns cells covering a band that extends width on each side of the segment. Steep
      /// segments (|slope| &gt; 1, including vertical ones) are walked row by row, and others
      /// column by column. Each step adds every cell centre between the band's two edges at that
      /// row or column.
      /// </summary>
      private List<Point<int>> getLineBufferPixels(Point startPoint, Point endPoint, double width, Rect envelope, double pixelWidth)
      {
         var radiusSquared = width * width;
         bool isVertical = (endPoint.X == startPoint.X);
         int unitVectorY = Math.Sign(endPoint.Y - startPoint.Y);
         int unitVectorX = Math.Sign(endPoint.X - startPoint.X);
         // Vertical segments get a slope of 99 only to route them into the row-stepping branch,
         // where their x is taken from startPoint instead.
         var slope = isVertical ? 99 : (endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X);
         var yintercept = startPoint.Y - slope * startPoint.X;
         var perpendicularAngle = isVertical ? 180 : GeoCalcs.Points2Bearing(startPoint, endPoint);
         var result = new List<Point<int>>();
         if (Math.Abs(slope) > 1)
         {
            // loop by stepping in y dir
            var hxy = isVertical ? width : Math.Abs(width / Math.Sin(UnitConversions.Deg2Rad(90 - perpendicularAngle)));
            var ymin = Math.Round(startPoint.Y / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
            ymin = ymin + ((startPoint.Y - ymin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
            var ymax = Math.Round(endPoint.Y / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
            ymax = ymax + ((endPoint.Y - ymax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
            while (ymin < envelope.Y)
            {
               ymin += pixelWidth;
            }
            while (ymax > envelope.Y + envelope.Height)
            {
               ymax -= pixelWidth;
            }
            // Multiplying by the direction sign keeps the count positive. From y 3.7 down to 0.2
            // with pixelWidth 1, ymin is 3.5, ymax is 0.5 and numY is 3, so rows 3.5, 2.5, 1.5 and
            // 0.5 are visited.
            int numY = unitVectorY * Convert.ToInt32((ymax - ymin) / pixelWidth);
            // loop on the rows of pixels along the line
            for (int row = 0; row < numY + 1; row++)
            {
               var y = ymin + unitVectorY * row * pixelWidth;
               var x = (y - yintercept) / slope;
               //now find min and max
               var xleft = x - hxy;
               var xright = x + hxy;
               if (isVertical)
               {
                  xleft = startPoint.X - hxy;
                  xright = startPoint.X + hxy;
               }
               var xmax = Math.Round(xright / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
               xmax = xmax + ((xright - xmax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
               var xmin = Math.Round(xleft / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
               xmin = xmin + ((xleft - xmin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
               while (xmin < envelope.X)
               {
                  xmin += pixelWidth;
               }
               while (xmax > envelope.X + envelope.Width)
               {
                  xmax -= pixelWidth;
               }
               int numX = Convert.ToInt32((xmax - xmin) / pixelWidth);
               // loop on cells in this row of pixels
               for (int col = 0; col < numX + 1; col++)
               {

                  var cellX = xmin + col * pixelWidth;
                  var point = new Point(cellX, y);
                  result.Add(GridHelpers.GetGridLocation(envelope, pixelWidth, point));
               }
            }
         }
         else
         {
            // hx equals width / |sin(angle)|, the vertical half-width of the band at each column.
            var hx = Math.Sqrt(radiusSquared + Math.Pow(width / Math.Tan(UnitConversions.Deg2Rad(perpendicularAngle)), 2));
            // loop by stepping in x dir
            var xmin = Math.Round(startPoint.X / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
            xmin = xmin + ((startPoint.X - xmin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
            var xmax = Math.Round(endPoint.X / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
            xmax = xmax + ((endPoint.X - xmax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
            // Columns here are not clamped to the envelope; out-of-grid locations are discarded by
            // the bounds check in calculateWheelTracks.
            int numX = unitVectorX * Convert.ToInt32((xmax - xmin) / pixelWidth);
            // loop on the columns of pixels along the line
            for (int col = 0; col < numX + 1; col++)
            {
               var x = xmin + unitVectorX * col * pixelWidth;
               var y = slope * x + yintercept;
               //now find min and max
               var ymin = y - hx;
               var ymax = y + hx;
               var yymax = Math.Round(ymax / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
               yymax = yymax + ((ymax - yymax) > 0 ? pixelWidth / 2 : pixelWidth / -2);
               var yymin = Math.Round(ymin / pixelWidth, 0, MidpointRounding.AwayFromZero) * pixelWidth;
               yymin = yymin + ((ymin - yymin) > 0 ? pixelWidth / 2 : pixelWidth / -2);
               int numY = Convert.ToInt32((yymax - yymin) / pixelWidth);
               // loop on cells in this column of pixels
               for (int row = 0; row < numY + 1; row++)
               {
                  var cellY = yymin + row * pixelWidth;
                  var point = new Point(x, cellY);
                  result.Add(GridHelpers.GetGridLocation(envelope, pixelWidth, point));
               }
            }
         }
         return result;
      }
      /// <summary>
      /// Lowers every non-null cell under the track buffer by depth, working on a clone so the
      /// source grid is left unchanged. Each cell is lowered once, because the buffer holds each
      /// location once. Widths below 1 are raised to 1, and the method returns null when there are
      /// no track lines.
      /// </summary>
      private RasterStore calculateWheelTracks(ElevationLayerVariables elevations, List<TrackLine> trackLines, double width, double depth)
      {
         if (trackLines == null || trackLines.Count == 0) return null;
         if (width < 1) width = 1;
         var gridLayer = elevations.GridLayer;
         var pixelWidth = gridLayer.PixelSize;
         var grid = gridLayer.Grid;
         // The grid is indexed [column, row], so dimension 0 gives the column count.
         var numCols = gridLayer.Grid.GetUpperBound(0) + 1;
         var numRows = gridLayer.Grid.GetUpperBound(1) + 1;
         var nullValue = gridLayer.NullValue;
         var envelope = gridLayer.Envelope;
         // make a copy of the surface that we can edit
         var tracksGrid = GridHelpers.CloneGrid(grid);

         // get a list of all the points that are affected
         var gridPoints = getPolylineBufferPixels(trackLines, width, envelope, pixelWidth);

         // loop on all affected points, and change grade if it is not null
         foreach (var gridPoint in gridPoints)
         {
            if (gridPoint.X > -1 && gridPoint.X < numCols && gridPoint.Y > -1 && gridPoint.Y < numRows)
            {
               // The null test uses the original grid; null cells stay null in the result.
               if (grid[gridPoint.X, gridPoint.Y] != nullValue)
               {
                  tracksGrid[gridPoint.X, gridPoint.Y] = tracksGrid[gridPoint.X, gridPoint.Y] - depth;
               }
            }
         }

         // create a rasterStore from the new grid
         var result = new RasterStore(RasterDataTypes.Double, WheelTracksEditor.WHEELTRACKS_LAYER_NAME)
         {
            UTMNS = gridLayer.UtmNS,
            UTMZone = gridLayer.UtmZone,
            ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
            Envelope = gridLayer.Envelope,
            NullValue = elevations.GridLayer.NullValue
         };
         result.SetGrid( tracksGrid );
         return result;
      }


      /// <summary>
      /// Returns the signed turn in degrees from the direction pt1 to pt2 to the direction pt3 to
      /// pt4, kept within -180 to 180. A first direction of 170° and a second of -170° give -340,
      /// which wraps to 20.
      /// </summary>
      public static double GetAngleDeg(Point pt1, Point pt2, Point pt3, Point pt4)
      {
         var angle = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
         var angle2 = UnitConversions.Rad2Deg(Math.Atan2(pt4.Y - pt3.Y, pt4.X - pt3.X) - angle);
         if (angle2 < -180) angle2 += 360;
         else if (angle2 > 180) angle2 -= 360;
         return angle2;
      }

      #endregion wheel track stuff
   }
}
