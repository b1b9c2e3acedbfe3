/*
 * Holds one wheel-track centreline after it has been clipped to a surface, plus the distances that
 * clipping removed from each end. Two derived values are cached: the bounding rectangle of the
 * points, and a copy of the points extended back out by those distances. Assigning Points drops
 * both caches, so each is rebuilt on its next read.
 */
using ControlLayerManagement.Models;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlWheelTracks
{
   public class TrackLine
   {
      private List<Point> _points;

      /// <summary>
      /// Distances trimmed from the start and end by clipping. AllPoints reads them only when it
      /// builds its cache, on its first read after Points is assigned.
      /// </summary>
      public double StartClipped;
      public double EndClipped;

      public List<Point> Points
      {
         get => _points;
         // Setting the points discards the cached AllPoints and the cached Extent.
         set
         {
            _points = value;
            this._allPoints = null;
            this._extent = Rect.Empty;
         }
      }

      public Rect Extent
      {
         get
         {
            // Rect.Empty marks the extent as not yet computed.
            if (this._extent.IsEmpty)
            {
               this._extent = GeometryLayerVariables.GetExtent(this.Points);
            }
            return this._extent;
         }
      }

      private Rect _extent = Rect.Empty;
      private List<Point> _allPoints;
      public List<Point> AllPoints
      {
         get
         {
            if (this._allPoints == null)
            {
               // Built on a copy so the added end points never appear in Points.
               this._allPoints = new List<Point>(this.Points);
               if (StartClipped > 0 && this.Points.Count > 1)
               {
                  var deltaX = (this.Points[1].X - this.Points[0].X);
                  var deltaY = (this.Points[1].Y - this.Points[0].Y);
                  // The new point lies StartClipped back along the first segment's direction: for
                  // (0,0),(3,4) and StartClipped 5, the offset is (3,4) and the point is (-3,-4).
                  var theta = Math.Atan2(deltaY, deltaX);
                  deltaX = Math.Cos(theta) * StartClipped;
                  deltaY = Math.Sin(theta) * StartClipped;
                  var newPoint = new Point(this.Points[0].X - deltaX, this.Points[0].Y - deltaY);
                  this._allPoints.Insert(0, newPoint);
               }
               if (EndClipped > 0 && this.Points.Count > 1)
               {
                  var end = this.Points.Count - 1;
                  var deltaX = (this.Points[end].X - this.Points[end - 1].X);
                  var deltaY = (this.Points[end].Y - this.Points[end - 1].Y);
                  var theta = Math.Atan2(deltaY, deltaX);
                  deltaX = Math.Cos(theta) * EndClipped;
                  deltaY = Math.Sin(theta) * EndClipped;
                  var newPoint = new Point(this.Points[end].X + deltaX, this.Points[end].Y + deltaY);
                  this._allPoints.Add(newPoint);
               }
            }
            return this._allPoints;
         }
      }
   }
}
