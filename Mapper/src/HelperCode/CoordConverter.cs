using System.Collections.Generic;
using System;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;

namespace Mapper.HelperCode {

    /// <summary>
    /// The CoordConverter class is used to convert between the real world/meter based coordinates
    /// and the pixel based coordinates. Also used to convert between the real world/meter based coordinates
    /// and the display/screen coordinates, where the display coordinates are adjusted by the DPI settigs.
    /// </summary>
    public class CoordConverter
    {
        #region Private Fields
        private Rect _rectanglePixel;
        private Size _sizePixel;

        private Size _sizeReal;

        private readonly double _upHeading;
        private Point _centerReal;
        private Point _topRight;
        private Point _bottomLeft;
        private Point _bottomRight;
        private double _realWidth;
        private double _realHeight;

        #endregion

        #region Public Methods

        /// <summary>
        /// This sets up the class. The rectangle real has the coordinates of the bottom left corner, and the actual height and width
        /// in the .Location (X and Y) and the .Size (Width and Height) properties.
        /// </summary>
        /// <param name="rectPixel"></param>
        /// <param name="rectReal"></param>
        /// <param name="upHeading"></param>
        public CoordConverter(Rect rectPixel, Rect rectReal, double upHeading)
        {
            _rectanglePixel = rectPixel;
            _sizePixel = _rectanglePixel.Size;
            _centerReal = new Point(rectReal.X + (rectReal.Width / 2), rectReal.Y + (rectReal.Height / 2));
            _upHeading = AngleCalcs.NormalizeAngle0To360(upHeading);
            CoordConverterEx(rectReal);
        }

        /// <summary>
        /// Corners are rotated by the heading about the view centre, then the axis-aligned box
        /// around them fixes the real size the pixel area represents.
        /// </summary>
        private void CoordConverterEx(Rect rectReal)
        {
            // first rotate the corners so the new top is north, save as bottomLeft...
            List<Point> rotatedPoints = new List<Point>();
            rotatedPoints.Add(new Point(rectReal.X, rectReal.Y));
            rotatedPoints.Add(new Point(rectReal.X, rectReal.Y + rectReal.Height));
            rotatedPoints.Add(new Point(rectReal.X + rectReal.Width, rectReal.Y + rectReal.Height));
            rotatedPoints.Add(new Point(rectReal.X + rectReal.Width, rectReal.Y));

            rotatedPoints = GeoCalcs.RotatePointsAroundPoint(rotatedPoints, _centerReal, _upHeading);

            //... then setup a rectangle based on the rotated corners.
            double dBottom = Math.Min(Math.Min(rotatedPoints[0].Y, rotatedPoints[3].Y), Math.Min(rotatedPoints[1].Y, rotatedPoints[2].Y));
            double dTop = Math.Max(Math.Max(rotatedPoints[1].Y, rotatedPoints[2].Y), Math.Max(rotatedPoints[0].Y, rotatedPoints[3].Y));
            double dLeft = Math.Min(Math.Min(rotatedPoints[0].X, rotatedPoints[1].X), Math.Min(rotatedPoints[2].X, rotatedPoints[3].X));
            double dRight = Math.Max(Math.Max(rotatedPoints[2].X, rotatedPoints[3].X), Math.Max(rotatedPoints[0].X, rotatedPoints[1].X));

            _bottomLeft = new Point(dLeft, dBottom);
            _bottomRight = new Point(dRight, dBottom);
            _topRight = new Point(dRight, dTop);

            // The corners share one Y and one X, so these distances are simply the box width and
            // height.
            _realWidth = GeoCalcs.Distance(_bottomLeft, _bottomRight);
            _realHeight = GeoCalcs.Distance(_bottomRight, _topRight);

            _sizeReal = new Size(_realWidth, _realHeight);
        }

        /// <summary>
        /// Real rectangles are anchored at the bottom-left, so the top-left corner is Y + Height
        /// before conversion to pixels.
        /// </summary>
        public Rect RealToPixel_Rect(Rect rectReal)
        {
            Point ptTopLeft = new Point(rectReal.X, rectReal.Y + rectReal.Height);
            Point ptTopLeftPixel = RealToPixel_Point(ptTopLeft);

            Size size = new Size(rectReal.Width, rectReal.Height);
            Size sizePixel = RealToPixel_Size(size);

            return new Rect(ptTopLeftPixel, sizePixel);
        }

        /// <summary>
        /// Rotates into the screen-aligned frame, then scales; Y is flipped because pixel rows grow
        /// downward. Example: 1000 px over 500 m, 250 m right of the left edge, gives X = 500.
        /// </summary>
        public Point RealToPixel_Point(Point pointReal)
        {
            Point rotatedPoint = GeoCalcs.RotatePointAroundPoint(pointReal, _centerReal, _upHeading);

            return new Point
            {
                X = Math.Truncate(_sizePixel.Width * (rotatedPoint.X - _bottomLeft.X) / _realWidth),
                Y = Math.Truncate(_sizePixel.Height - (_sizePixel.Height * (rotatedPoint.Y - _bottomLeft.Y) / _realHeight))
            };
        }

        /// <summary>
        /// Scales only; rotation is ignored, so a rotated rectangle keeps its unrotated size.
        /// </summary>
        public Size RealToPixel_Size(Size szReal)
        {
            return new Size()
            {
                Width = Math.Round(szReal.Width * _sizePixel.Width / _sizeReal.Width, 0, MidpointRounding.AwayFromZero),
                Height = Math.Round(szReal.Height * _sizePixel.Height / _sizeReal.Height, 0, MidpointRounding.AwayFromZero)
            };
        }
     
        public Rect PixelToReal_Rect(Rect rectPixel)
        {
            Point ptTopLeftPixel = rectPixel.Location;
            Point ptTopLeft = PixelToReal_Point(ptTopLeftPixel);
            
            Size sizePixel = rectPixel.Size;
            Size size = PixelToReal_Size(sizePixel);

            return new Rect(ptTopLeft, size);
        }

        /// <summary>
        /// Inverse of RealToPixel_Point: unscale with Y flipped, then rotate back by the negative
        /// heading.
        /// </summary>
        public Point PixelToReal_Point(Point pointPixel)
        {
            Point transformedPoint = new Point
            {
                X = _bottomLeft.X + (_realWidth * (pointPixel.X - _rectanglePixel.X) / _rectanglePixel.Width),
                Y = _bottomLeft.Y + (_realHeight * (_rectanglePixel.Height - pointPixel.Y) / _rectanglePixel.Height)
            };

            Point rotatedPoint = GeoCalcs.RotatePointAroundPoint(transformedPoint, _centerReal, -_upHeading);

            return rotatedPoint;
        }

      

        public Size PixelToReal_Size(Size szPixel)
        {
            return new Size()
            {
                Width = szPixel.Width * _sizeReal.Width / _sizePixel.Width,
                Height = szPixel.Height * _sizeReal.Height / _sizePixel.Height
            };
        }
        #endregion
    }
}
