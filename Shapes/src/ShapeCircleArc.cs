/*
 * Describes a circular arc by center, radius and start and stop angles in degrees, with its
 * boundary and fill brushes. SweepAngle measures the arc going from StartAngle to StopAngle with
 * wrap past 360, and BoundingBox caches the extent of the arc, which only the Center setter
 * empties again.
 */
using System.Windows.Media;
using System.Windows;
using System.Collections.Generic;
using System;

namespace Shapes
{
    public class ShapeCircleArc : Shape
    {
        private Rect _boundingBox = Rect.Empty;

        public ShapeCircleArc() {
            X = 0;
            Y = 0;
            Radius = 0;
            StartAngle = 0;
            StopAngle = 0;
            ShapeName = string.Empty;
        }
        public ShapeCircleArc(Point center, double radius, double startAngle, double stopAngle, 
                                SolidColorBrush boundaryBrush, double boundaryWidth, string name = null) {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            StopAngle = stopAngle;
            BoundaryBrush = boundaryBrush;
            BoundaryWidth = boundaryWidth;
            ShapeName = name;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double StartAngle { get; set; }
        public double StopAngle {  get; set; }
        public double SweepAngle {
            get {
                // A start above the stop means the arc passes 360. Example: start 300 and stop 30
                // give 360 - 300 + 30 = 90; equal angles give 0.
                if (StartAngle > StopAngle) {
                    return (360) - StartAngle + StopAngle;
                }
                else {
                    return StopAngle - StartAngle;
                }
            }
        }
               
        public Point Center {
            get { return new Point(X, Y); }
            set { 
                // An equal value leaves the cache alone; setting X, Y, Radius or the angles
                // directly never empties it.
                if (Center != value) {
                    X = value.X;
                    Y = value.Y;
                    _boundingBox = Rect.Empty;
                }
            }
        }
        
        public double Radius { get; set; }
        public bool RadiusIsUtm { get; set; }
        public double BoundaryWidth {  get; set; }
        public SolidColorBrush BoundaryBrush { get; set; }
        public SolidColorBrush FillBrush {  get; set; }
        public override Rect BoundingBox {
            get {
                // Built on first read and after Center changes; covers only the arc itself, not
                // the center or BoundaryWidth.
                if (_boundingBox == Rect.Empty) {
                    // Endpoints use X + Radius·sin and Y + Radius·cos of the angle, so 0 degrees
                    // is at (X, Y+Radius), 90 at (X+Radius, Y), 180 at (X, Y−Radius) and 270 at
                    // (X−Radius, Y). The two endpoints are always present, so the min and max loop
                    // below always has input.
                    List<Point> keyPoints = new List<Point> {
                        new Point(X + Radius * Math.Sin((Math.PI * StartAngle)/180), Y + Radius * Math.Cos((Math.PI * StartAngle)/180)),
                        new Point(X + Radius * Math.Sin((Math.PI * StopAngle)/180), Y + Radius * Math.Cos((Math.PI * StopAngle)/180))
                    };

                    // The wrapped arc always crosses 0 degrees, and then takes each axis extreme
                    // lying after 0 up to StopAngle and from StartAngle up to 360. Example: start
                    // 300 and stop 30 add only (X, Y+Radius).
                    if (StartAngle > StopAngle) {
                        keyPoints.Add(new Point(X, Y + Radius));
                        if (StopAngle > 90) {
                            keyPoints.Add(new Point(X + Radius, Y));
                        }
                        if (StopAngle > 180) {
                            keyPoints.Add(new Point(X, Y - Radius));
                        }
                        if (StopAngle > 270) {
                            keyPoints.Add(new Point(X - Radius, Y));
                        }
                        if (StartAngle < 90 ) {
                            keyPoints.Add(new Point(X + Radius, Y));
                        }
                        if (StartAngle < 180) {
                            keyPoints.Add(new Point(X, Y - Radius));
                        }
                        if (StartAngle < 270) {
                            keyPoints.Add(new Point(X - Radius, Y));
                        }
                    }
                    else {
                        // Without wrap only the extremes strictly between the two angles are
                        // added; one exactly at an endpoint is already covered by that endpoint,
                        // and equal angles give a zero-size box at one point.
                        if (StartAngle < 90 && StopAngle > 90) {
                            keyPoints.Add(new Point(X + Radius, Y));
                        }
                        if (StartAngle < 180 && StopAngle > 180) {
                            keyPoints.Add(new Point(X, Y - Radius));
                        }
                        if (StartAngle < 270 && StopAngle > 270) {
                            keyPoints.Add(new Point(X - Radius, Y));
                        }
                    }

                    double minX = double.MaxValue;
                    double maxX = double.MinValue;
                    double minY = double.MaxValue;
                    double maxY = double.MinValue;
                    foreach(Point pnt in keyPoints) {
                        if (pnt.X < minX) minX = pnt.X;
                        if (pnt.X > maxX) maxX = pnt.X;
                        if (pnt.Y < minY) minY = pnt.Y;
                        if (pnt.Y > maxY) maxY = pnt.Y;
                    }
                    _boundingBox = new Rect(minX, minY, maxX - minX, maxY - minY);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
    }
}
