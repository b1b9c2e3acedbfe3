using CommonLib.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ControlOverlays
{
    /// <summary>
    /// convert between enum and its index
    /// </summary>
	public class EnumTo : IValueConverter
	{
		/// <summary>
		/// Shared instance so bindings can reference the converter statically instead of creating
		/// one per use.
		/// </summary>
		public static EnumTo Index = new EnumTo();

		/// <summary>
		/// Returns the position of the value's name in declaration order, not its numeric value, so
		/// enums with gaps or explicit values still map to 0..n-1 list indices.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var t = value.GetType();

			// Values not defined by the enum, such as combined flags, fall back to index 0.
			if (!Enum.IsDefined(t, value))
			{
				return 0;
			}

			Array enumValues = Enum.GetValues(t);

			string enumTxt = value.ToString();

			int idx = -1;

			for (int i = 0; i < enumValues.Length; i++)
            {
				// The member at position i is compared directly, so the index is its position
				// whatever its numeric value; for an enum declared as A = 0, B = 5 B gives 1.
				if (value.Equals(enumValues.GetValue(i)))
				{
					idx = i;
					break;
				}
			}

			return idx;
		}


		/// <summary>
		/// Clamps the index into the enum's range, so a stale or out-of-range selection picks the
		/// first or last member rather than throwing.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Array enumValues = Enum.GetValues(targetType);

			if (value is int idx)
			{
				if (idx < 0)
					idx = 0;

				if (idx >= enumValues.Length)
					idx = enumValues.Length - 1;

				// The member is taken by position, matching the index produced by Convert.
				return enumValues.GetValue(idx);
			}

			// Non-integer input yields PointTypes.Star whatever the target enum type is.
			return PointTypes.Star;
		}
	}


	/// <summary>
	/// Builds a 16x16 preview image of a point symbol from a size (values[0]) and a color
	/// (values[1]), with the symbol type named by the converter parameter.
	/// </summary>
	public class ShapePointTo : IMultiValueConverter
	{
		public static ShapePointTo Image = new ShapePointTo();

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Defaults of size 8 and white apply when a bound value is missing or not of the
			// expected type, for example while bindings are still unset.
			double size = 8;

			if (values[0] is double)
            {
				size = (double)values[0];

			}


			Color color = Colors.White;

			if (values[1] is Color)
            {
				color = (Color)values[1];

			}

			PointTypes pointType = PointTypes.Star;

			if (parameter is string)
            {
				// An unparsable parameter leaves pointType at its default, so the result is not
				// guaranteed to be Star.
				Enum.TryParse((string)parameter, out pointType);

			}

			var pt = new Shapes.ShapePoint(pointType, OverlayEditor.PointsToUnits(size), color, 0);

			var path = new System.Windows.Shapes.Path
			{
				Fill = new SolidColorBrush(color),
				Stroke = Brushes.Black,
				StrokeThickness = 0.8
			};

			// compensate for drawing with stroke
			if (pt.PointType == PointTypes.PlusCircle || pt.PointType == PointTypes.PlusSquare)
			{
				path.Stroke = path.Fill;
				// These symbols draw their cross as strokes, so the stroke takes the fill color
				// and scales with size; at size 10 the stroke is 2 units wide.
				path.StrokeThickness = size / 5;
			}

			// The symbol is centered at (8, 8), the middle of the 16x16 bitmap rendered below.
			path.Data = pt.GetGeometry(new System.Windows.Point(8, 8));


			var canvas = new Canvas
			{
				SnapsToDevicePixels = true,
				Children = { path }
			};


			return Utility.RenderToBitmap(canvas, new System.Windows.Size(16, 16));
		}

		/// <summary>
		/// One-way converter; nothing is converted back.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}

	}


    public class Utility
    {
		private static readonly Typeface DEFAULTTYPEFACE = new Typeface("Arial");
		private static readonly Brush BLACKBRUSH = new SolidColorBrush(Colors.Black);

		public static readonly Color ColorWhite = Colors.White;

		/// <summary>
		/// Renders a standard DOM object in WPF to a bitmap that can then
		/// be saved as a resource, shown temporarily or permanently on
		/// screen etc.
		/// </summary>
		/// <param name="element">Any UIElement - control or container,
		/// window or whatever that should be rendered</param>
		/// <param name="size">size of the rendered UIElement, use the
		/// real size here</param>
		/// <returns></returns>
		public static BitmapSource RenderToBitmap(UIElement element, System.Windows.Size size)
        {
            return RenderToBitmap(element, size, true);
        }

		/// <summary>
		/// Renders a UIElement to a bitmap
		/// </summary>
		/// <param name="element">element to render</param>
		/// <param name="size">size of the rendered UIElement</param>
		/// <param name="adjustToSize">adjust alignment and arrange and measure</param>
		/// <returns></returns>
		public static BitmapSource RenderToBitmap(UIElement element, System.Windows.Size size, bool adjustToSize)
		{
			// Measure and Arrange must run before Render, or an element that was never laid out
			// renders empty or at the wrong size.
			if (adjustToSize)
			{
				element.Measure(size);
				element.Arrange(new System.Windows.Rect(size));
				element.UpdateLayout();
			}

			// At 96 DPI one device-independent unit is one pixel, so a 16x16 size gives a 16x16
			// bitmap; fractional sizes are truncated.
			var bmp = new RenderTargetBitmap(
					(int)size.Width, (int)size.Height,
					96, 96, PixelFormats.Default);
			bmp.Render(element);

			return bmp;
		}

		/// <summary>
		/// Create a standard text as a path renderer in C# code
		/// </summary>
		/// <param name="textCenter">Text center coordinates</param>
		/// <param name="text">text string</param>
		/// <param name="size">size of text</param>
		/// <param name="textColor">Color of the text</param>
		/// <param name="typeface">typeface override if set (defaults to Arial)</param>
		/// <param name="angle">Angle of text to render - number of degrees</param>
		/// <param name="offset">distance to move the text up</param>
		/// <returns></returns>
		public static System.Windows.Shapes.Path CreateTextPath(System.Windows.Point textCenter, string text, double size,
															Color textColor, Typeface typeface = null, double angle = 0, double offset = 0)
		{
			if (typeface == null)
            {
				typeface = DEFAULTTYPEFACE;
            }

			// The brush only affects measuring; the visible color comes from the path brushes set
			// below.
			var fontText = new FormattedText(text, CultureInfo.CurrentCulture,
									System.Windows.FlowDirection.LeftToRight, typeface, size, Brushes.Black);

			var textHeight = fontText.Height;
			var textWidth = fontText.Width;

			// create a text relative position
			var textOrigin = new System.Windows.Point(textCenter.X - textWidth / 2,
											 textCenter.Y - textHeight / 2);


			Geometry shape = fontText.BuildGeometry(textOrigin);


			var fillbrush = new SolidColorBrush(textColor);
			var path = CreatePath(
									 fillbrush,
									 fillbrush,
									 0.1,
									 DashStyles.Solid,
									 shape);

			if (angle != 0 || offset != 0)
			{
				// rotate and position in a standardized way
				var tg = new TransformGroup();

				if (angle != 0)
				{
					// rotate right angle
					tg.Children.Add(new RotateTransform(angle:-angle, textCenter.X, textCenter.Y));
				}
				if (offset != 0)
				{
					// move text up
					var offsetAngle = (angle + 90) / 180 * Math.PI;
					double offsetX = Math.Cos(offsetAngle) * offset;
					double offsetY = Math.Sin(offsetAngle) * offset;

					// Rotation is added before translation, so the text turns about its own center
					// and then moves along the perpendicular.
					tg.Children.Add(new TranslateTransform(offsetX, -offsetY));
				}

				if (tg.Children.Count > 0)
				{
					path.RenderTransform = tg;
				}
			}

			return path;
		}


		/// <summary>
		/// overload for below with no offsets
		/// </summary>
		/// <param name="startPoint"></param>
		/// <param name="endPoint"></param>
		/// <param name="color"></param>
		/// <param name="thickness"></param>
		/// <param name="dashStyle"></param>
		/// <param name="invertedY"></param>
		/// <returns></returns>
		public static System.Windows.Shapes.Path CreateLinePath(System.Windows.Point startPoint, System.Windows.Point endPoint,
											 Color color, double thickness, DashStyle dashStyle, bool invertedY = true)
		{
			return CreateLinePath(startPoint, endPoint, color, thickness, dashStyle, invertedY, 0, 0);
		}

		/// <summary>
		/// Create a line renderer path in C# code
		/// </summary>
		/// <param name="startPoint"></param>
		/// <param name="endPoint"></param>
		/// <param name="color"></param>
		/// <param name="thickness"></param>
		/// <param name="dashStyle"></param>
		/// <param name="invertedY"></param>
		/// <param name="offset"></param>
		/// <param name="offsetAngle"></param>
		/// <returns></returns>
		public static System.Windows.Shapes.Path CreateLinePath(System.Windows.Point startPoint, System.Windows.Point endPoint,
											 Color color, double thickness, DashStyle dashStyle, bool invertedY,
											 double offset, double offsetAngle)
		{
			double xOffset = 0;
			double yOffset = 0;

			if (offset != 0)
			{
				// shift the line in the offset direction
				double offsetAngleRad = offsetAngle / 180.0 * Math.PI;

				xOffset =  offset * Math.Cos(offsetAngleRad);
				// Sine is negated because screen Y grows downward; an offsetAngle of 90 moves the
				// line up.
				yOffset =  - offset * Math.Sin(offsetAngleRad);

			}

			startPoint.X += xOffset;
			startPoint.Y += yOffset;

			endPoint.X += xOffset;
			endPoint.Y += yOffset;


			var geometry = new StreamGeometry();
			using (var context = geometry.Open())
			{
				context.BeginFigure(startPoint, false, false);
				context.LineTo(endPoint, true, true);
			}

			var brush = new SolidColorBrush(color);
			return CreatePath(brush, brush, thickness, dashStyle, geometry);

		}

		/// <summary>
		/// overlaod for below with no offsets
		/// </summary>
		/// <param name="startPoint"></param>
		/// <param name="endPoint"></param>
		/// <param name="arrowAtStart"></param>
		/// <param name="arrowAtEnd"></param>
		/// <param name="arrowHeadSize"></param>
		/// <param name="color"></param>
		/// <param name="thickness"></param>
		/// <param name="dashStyle"></param>
		/// <param name="invertedY"></param>
		/// <returns></returns>
		public static System.Windows.Shapes.Path CreateArrowPath(System.Windows.Point startPoint, System.Windows.Point endPoint,
											 bool arrowAtStart, bool arrowAtEnd, double arrowHeadSize,
											 Color color, double thickness, DashStyle dashStyle, bool invertedY)
        { 
			return CreateArrowPath(startPoint, endPoint,
											arrowAtStart, arrowAtEnd, arrowHeadSize,
											color, thickness, dashStyle, invertedY, 0, 0);
		}

		/// <summary>
		/// Create an arrow renderer path in C# code
		/// </summary>
		/// <param name="startPoint"></param>
		/// <param name="endPoint"></param>
		/// <param name="arrowAtStart"></param>
		/// <param name="arrowAtEnd"></param>
		/// <param name="arrowHeadSize"></param>
		/// <param name="color"></param>
		/// <param name="thickness"></param>
		/// <param name="dashStyle"></param>
		/// <param name="invertedY"></param>
		/// <param name="offset"></param>
		/// <param name="offsetAngle"></param>
		/// <returns></returns>
		public static System.Windows.Shapes.Path CreateArrowPath(System.Windows.Point startPoint, System.Windows.Point endPoint,
											 bool arrowAtStart, bool arrowAtEnd, double arrowHeadSize,
											 Color color, double thickness, DashStyle dashStyle = null, bool invertedY = true,
											 double offset = 0, double offsetAngle = 0)
		{
			Geometry shape = CreateArrowGeometry(
										  startPoint, endPoint,
										  arrowAtStart, arrowAtEnd, arrowHeadSize,
										  color, thickness, dashStyle, invertedY,
										  offset, offsetAngle);

			var brush = new SolidColorBrush(color);
			return CreatePath(brush, brush, thickness, dashStyle, shape);
		}

        /// <summary>
        /// Builds the shaft and optional heads as open figures in one geometry; color, thickness
        /// and dashStyle do not affect the result.
        /// </summary>
        public static Geometry CreateArrowGeometry(System.Windows.Point startPoint, System.Windows.Point endPoint,
                                             bool arrowAtStart, bool arrowAtEnd, double arrowHeadSize,
                                             Color color, double thickness, DashStyle dashStyle, bool invertedY,
                                             double offset, double offsetAngle)
        {
            double xOffset = 0;
            double yOffset = 0;

			if (offset != 0)
			{
				// figure out the angle of the arrow and then shift the arrow 
				double offsetAngleRad = offsetAngle / 180.0 * Math.PI;

				xOffset =  offset * Math.Cos(offsetAngleRad);
				yOffset =  - offset * Math.Sin(offsetAngleRad);

			}

			var deltaX = endPoint.X - startPoint.X;
			var deltaY = endPoint.Y - startPoint.Y;
			// With Y inverted the direction is measured as if Y pointed up, matching the
			// up-is-positive convention of the head point math below.
			if (invertedY)
			{
				deltaY = -deltaY;

			}

			// The direction comes from the points before the offset is applied; the offset moves
			// both ends equally, so the direction would be the same either way.
			double arrowAngle = Math.Atan2(deltaY, deltaX);

			startPoint.X += xOffset;
			startPoint.Y += yOffset;

			endPoint.X += xOffset;
			endPoint.Y += yOffset;

			double arrowAngleHead1 = arrowAngle + ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;
			double arrowAngleHead2 = arrowAngle - ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;

			// start arrow heads
			double headMoveX = Math.Cos(arrowAngleHead1) * arrowHeadSize;
			double headMoveY = Math.Sin(arrowAngleHead1) * arrowHeadSize;
			// Start heads lie along the shaft from the start point and end heads point backwards
			// from the end point, which is why the signs flip between the pair.
			var start11 = new System.Windows.Point(startPoint.X + headMoveX, startPoint.Y - headMoveY);
			var start12 = new System.Windows.Point(endPoint.X - headMoveX, endPoint.Y + headMoveY);

			headMoveX = Math.Cos(arrowAngleHead2) * arrowHeadSize;
			headMoveY = Math.Sin(arrowAngleHead2) * arrowHeadSize;
			var start21 = new System.Windows.Point(startPoint.X + headMoveX, startPoint.Y - headMoveY);
			var start22 = new System.Windows.Point(endPoint.X - headMoveX, endPoint.Y + headMoveY);


			var geometry = new StreamGeometry();
			using (var context = geometry.Open())
			{
				context.BeginFigure(startPoint, false, false);
				context.LineTo(endPoint, true, true);
				if (arrowAtStart)
				{
					context.BeginFigure(start11, false, false);
					context.LineTo(startPoint, true, true);
					context.LineTo(start21, true, true);
				}

				if (arrowAtEnd)
				{
					context.BeginFigure(start12, false, false);
					context.LineTo(endPoint, true, true);
					context.LineTo(start22, true, true);
				}
			}

			return geometry;
		}

		/// <summary>
		/// Return arrow head points for both ends above with no actual path
		/// 
		/// as screen space point coordinates
		/// </summary>
		/// <param name="startPoint"></param>
		/// <param name="endPoint"></param>
		/// <param name="arrowHeadSize"></param>
		/// <param name="invertedY"></param>
		/// <returns></returns>
		public static System.Windows.Point[] GetArrowPoints(System.Windows.Point startPoint, System.Windows.Point endPoint, double arrowHeadSize, bool invertedY)
		{
			// Gives the same head points as CreateArrowGeometry without any offset, ordered start
			// head 1, start head 2, end head 1, end head 2.
			var deltaX = endPoint.X - startPoint.X;
			var deltaY = endPoint.Y - startPoint.Y;
			if (invertedY)
			{
				deltaY = -deltaY;
			}

			double arrowAngle = Math.Atan2(deltaY, deltaX);
			double arrowAngleHead1 = arrowAngle + ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;
			double arrowAngleHead2 = arrowAngle - ShapeArrow.DEFAULT_ARROW_HEAD_ANGLE;

			// start arrow heads
			double headMoveX = Math.Cos(arrowAngleHead1) * arrowHeadSize;
			double headMoveY = Math.Sin(arrowAngleHead1) * arrowHeadSize;
			var start11 = new System.Windows.Point(startPoint.X + headMoveX, startPoint.Y - headMoveY);
			var start12 = new System.Windows.Point(endPoint.X - headMoveX, endPoint.Y + headMoveY);

			headMoveX = Math.Cos(arrowAngleHead2) * arrowHeadSize;
			headMoveY = Math.Sin(arrowAngleHead2) * arrowHeadSize;
			var start21 = new System.Windows.Point(startPoint.X + headMoveX, startPoint.Y - headMoveY);
			var start22 = new System.Windows.Point(endPoint.X - headMoveX, endPoint.Y + headMoveY);


			return new System.Windows.Point[] { start11, start21, start12, start22};
		}

		public static System.Windows.Shapes.Path CreatePath(Brush borderBrush, Brush backgroundFill,
									   double strokeThickness, DashStyle dashStyle,
									   Geometry geometry)
		{
			var path = new System.Windows.Shapes.Path();

			// Only the shared Dash and Dot instances are recognized, compared by reference; any
			// other DashStyle draws a solid line.
			if (dashStyle == DashStyles.Dash)
			{
				DoubleCollection dashColl = new DoubleCollection(new double[] { 4, 4 });
				path.StrokeDashArray = dashColl;
			}
			else if (dashStyle == DashStyles.Dot)
			{
				DoubleCollection dashColl = new DoubleCollection(new double[] { 2, 2 });
				path.StrokeDashArray = dashColl;
			}

			path.Stroke = borderBrush;
			path.Fill = backgroundFill;
			path.StrokeThickness = strokeThickness;

			path.Data = geometry;

			return path;
		}

		/// <summary>
		/// create a rectangular extent all in geo coords that is
		/// scaled by scaleExtent and extended to the rendering
		/// aspect ratio of the output scene
		/// 
		/// This will generally start out with the request geographic bounding box but
		/// will place into a scaled "pixel" box with the right aspect
		/// ratio of the output scene.
		/// 
		/// The input and output bounding boxes will Not match but apparent
		/// size and aspect will under the assumption that squares remain squares...
		/// </summary>
		/// <param name="geoCenter"></param>
		/// <param name="radius"></param>
		/// <param name="aspectRatio"></param>
		/// <param name="scaleExtent"></param>
		/// <param name="geoSize"></param>
		/// <returns></returns>
		public static System.Windows.Point GetAdjustedExtent(System.Windows.Point geoCenter, double radius, double aspectRatio, double scaleExtent, out System.Windows.Size geoSize)
		{
			var point1 = new System.Windows.Point(geoCenter.X - radius, geoCenter.Y - radius);
			var point2 = new System.Windows.Point(geoCenter.X + radius, geoCenter.Y + radius);

			var geoPoints = new List<System.Windows.Point>() { point1, point2 };

			return GetAdjustedExtent(geoPoints, aspectRatio, scaleExtent, out geoSize);
		}

		public static System.Windows.Point GetAdjustedExtent(System.Windows.Point point1, System.Windows.Point point2, double aspectRatio, double scaleExtent, out System.Windows.Size geoSize)
		{
			var geoPoints = new List<System.Windows.Point>() {point1, point2 };

			return GetAdjustedExtent(geoPoints, aspectRatio, scaleExtent, out geoSize);
		}


		/// <summary>
		/// Returns the lower-left corner of an extent centered on the input points, scaled by
		/// scaleExtent and widened in one direction to match outputAspectRatio; geoSize receives
		/// its width and height.
		/// </summary>
		public static System.Windows.Point GetAdjustedExtent(List<System.Windows.Point> geoPoints, double outputAspectRatio, double scaleExtent, out System.Windows.Size geoSize)
		{
			GetExtent(geoPoints,
				out double minX, out double minY, out double maxX, out double maxY);

			double geoCenterX = (minX + maxX) / 2;
			double geoCenterY = (minY + maxY) / 2;

			// given the output size figure out the rectangular extents to use
			var adjWidth = (maxX - minX) * scaleExtent;

			// A zero span, from a single point or collinear points, is replaced by 0.1 so the
			// aspect ratio division below cannot divide by zero.
			if (adjWidth == 0)
            {
				adjWidth = 0.1;
            }

			var adjHeight = (maxY - minY) * scaleExtent;

			if (adjHeight == 0)
            {
				adjHeight = 0.1;
            }

			// Wider than the output keeps the width and grows the height; for example, width 200,
			// height 50 and ratio 2 give a height of 100.
			if (adjWidth / adjHeight >= outputAspectRatio)
			{
				// use the input width and extend the height outward with aspect ratio
				var halfWidth = adjWidth / 2;

				minX = geoCenterX - halfWidth;
				maxX = geoCenterX + halfWidth;

				var halfHeight = (adjWidth / outputAspectRatio) / 2;

				minY = geoCenterY - halfHeight;
				maxY = geoCenterY + halfHeight;
			}
			else
			{
				// use the input height and extend the width outward with aspect ratio
				var halfWidth = adjHeight * outputAspectRatio / 2;

				minX = geoCenterX - halfWidth;
				maxX = geoCenterX + halfWidth;

				var halfHeight = adjHeight / 2;

				minY = geoCenterY - halfHeight;
				maxY = geoCenterY + halfHeight;
			}

			geoSize = new System.Windows.Size(maxX - minX, maxY - minY);

			return new System.Windows.Point(minX, minY);
		}


		/// <summary>
		/// Empty or null input yields an all-zero extent.
		/// </summary>
		public static void GetExtent(List<System.Windows.Point> geoPoints,
			out double minX, out double minY, out double maxX, out double maxY)
		{
			// get extents
			minX = 0;
			minY = 0;
			maxX = 0;
			maxY = 0;

			if (geoPoints == null || geoPoints.Count == 0)
            {
				return;
            }

			minX = geoPoints[0].X;
			minY = geoPoints[0].Y;
			maxX = geoPoints[0].X;
			maxY = geoPoints[0].Y;

			for (int i = 1; i < geoPoints.Count; i++)
			{
				var point = geoPoints[i];

				// Using else-if is fine because the first point initializes both min and max, so
				// one value cannot be below the minimum and above the maximum at once.
				if (point.X < minX)
				{
					minX = point.X;
				}
				else if (point.X > maxX)
				{
					maxX = point.X;
				}

				if (point.Y < minY)
				{
					minY = point.Y;
				}
				else if (point.Y > maxY)
				{
					maxY = point.Y;
				}
			}
		}


		/// <summary>
		/// get angle such that text display correctly
		/// and adjusted to be readable upsidedown
		/// </summary>
		/// <param name="angle"></param>
		/// <returns></returns>
		public static double GetTextAngle(double angle)
        {
			// Normalizes only one turn below zero, so input is expected within -360 to 360.
			if (angle < 0)
            {
				angle += 360;
			}

			// need to flip angles to have text be readable
			if (angle > 90 && angle <= 270)
			{
				angle -= 180;
			}

			return angle;
		}

		public static double GetTextAngle(System.Windows.Point point1, System.Windows.Point point2)
		{
			double angle = AngleCalcs.GetVectorDirectionsInDegree(point1, point2);

			// need to flip angles to have text be readable
			return GetTextAngle(angle);
		}

		public static System.Windows.Point GetCenter(System.Windows.Point point1, System.Windows.Point point2)
        {
			return new System.Windows.Point((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);
		}


		public static System.Windows.Point RotatePointDeg(System.Windows.Point origin, double distance, double angleDeg)
        {
			return RotatePoint(origin, distance, angleDeg / 180.0 * Math.PI);
		}

		/// <summary>
		/// Rotate a cartesian point relative to an origin by distance in given angle
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="distance"></param>
		/// <param name="angleRad"></param>
		/// <returns></returns>
		public static System.Windows.Point RotatePoint(System.Windows.Point origin, double distance, double angleRad)
		{
			double x = origin.X + distance * Math.Cos(angleRad);
			double y = origin.Y + distance * Math.Sin(angleRad);

			return new System.Windows.Point(x, y);
		}


		/// <summary>
		/// get distance and direction in WPF styled FOV
		/// angle to East with Y going down
		/// </summary>
		/// <param name="point1"></param>
		/// <param name="point2"></param>
		/// <param name="angle"></param>
		public static double GetDistanceAngle(System.Windows.Point point1, System.Windows.Point point2, out double angle)
		{
			double x = point2.X - point1.X;
			double y = point2.Y - point1.Y;

			// Measured with Y going down, so angles grow clockwise on screen; the result lies in
			// [0, 360).
			angle = UnitConversions.Rad2Deg(Math.Atan2(y, x));

			// Project point into rectilinear angle
			if (angle < 0)
			{
				angle = angle + 360;
			}

			return Math.Sqrt(x * x + y * y);
		}

        public static string FormatDistance(double distance)
        {
            distance = global::CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(distance);

			// Uses the current culture and Math.Round's default to-even rounding.
			return $"{Math.Round(distance, 1).ToString()}{(global::CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation())}";
		}

		public static string FormatDistance(double distance, int decimalPlaces, bool showUnits = true)
        {
			distance = global::CommonLib.HelperCode.Units.Meters2ChosenLengthUnits(distance);

			// Clamped because fixed-point format specifiers accept only a limited precision range;
			// 12 places is plenty here.
			if (decimalPlaces < 0)
			{
				decimalPlaces = 0;
			}
			else if (decimalPlaces > 12)
            {
				decimalPlaces = 12;
            }

			string distanceFormat = "F" + decimalPlaces.ToString();
			string formatedString;
			if (showUnits)
            {
				formatedString = $"{distance.ToString(distanceFormat)}{(global::CommonLib.HelperCode.Units.CurrentLengthUnitAbbreviation())}";
			}
			else
            {
				formatedString = distance.ToString(distanceFormat);

			}

			return formatedString;
		}

		public static string FormatArea(double area, int decimalPlaces)
		{
			area = global::CommonLib.HelperCode.Units.SquareMeters2ChosenAreaUnits(area);

			if (decimalPlaces < 0)
			{
				decimalPlaces = 0;
			}
			else if (decimalPlaces > 12)
			{
				decimalPlaces = 12;
			}

			string distanceFormat = "F" + decimalPlaces.ToString();

			return $"{area.ToString(distanceFormat)}{(global::CommonLib.HelperCode.Units.CurrentAreaUnitAbbreviation())}";
		}


		public static string FormatAngleDeg(double angle)
        {
			
			return $"{Math.Round(angle).ToString()}\u00B0";  // degree unit
		}

		public static string FormatPercentage(double value, int decimalPlaces)
        {
			// Unlike the distance and area formats, decimalPlaces is not clamped here.
			string format = "F" + decimalPlaces.ToString();

			return $"{value.ToString(format)}%";

		}

		/// <summary>
		/// Get start and end angles for a an arc at a corner vector as initial angle
		/// </summary>
		/// <param name="prevPoint"></param>
		/// <param name="point"></param>
		/// <param name="nextPoint"></param>
		/// <param name="startAngle"></param>
		/// <param name="endAngle"></param>
		/// <returns></returns>
		public static double GetArcAngles(System.Windows.Point prevPoint, System.Windows.Point point, System.Windows.Point nextPoint,
										  out double startAngle, out double endAngle)
		{
			// draw an arc between two segments at point 1
			double angleA = AngleCalcs.GetVectorDirectionsInDegree(point, nextPoint);          // other point
			double angleB = AngleCalcs.GetVectorDirectionsInDegree(point, prevPoint);           // adjacent point

			// find longest angle difference
			if (angleB < angleA)
			{
				startAngle = angleA;
				endAngle = angleB;
			}
			else
			{
				startAngle = angleB;
				endAngle = angleA;
			}

			// A gap over 180 degrees means the short way round crosses 0, so the ends swap; the
			// returned mean then points into the larger side, for example 350 and 10 give 180.
			if (startAngle - endAngle > 180)
			{
				// swap start and ends
				var tempAngle = startAngle;    // need to swap them
				var tempAngle2 = endAngle;

				endAngle = tempAngle;
				startAngle = tempAngle2;

			}

			return (startAngle + endAngle) / 2;

		}


		/// <summary>
		/// Offset point in direction and distance
		/// </summary>
		/// <param name="point"></param>
		/// <param name="distance"></param>
		/// <param name="angleDeg"></param>
		/// <returns></returns>
		public static System.Windows.Point OffsetPoint(System.Windows.Point point, double distance, double angleDeg)
		{
			double angleRad = angleDeg / 180 * Math.PI;

			double offsetX = Math.Cos(angleRad) * distance;
			double offsetY = Math.Sin(angleRad) * distance;

			return new System.Windows.Point(point.X + offsetX, point.Y + offsetY);

		}

		/// <summary>
		/// Create a line offset in a given direction
		/// </summary>
		/// <param name="point1"></param>
		/// <param name="point2"></param>
		/// <param name="distance"></param>
		/// <param name="angleDeg"></param>
		/// <param name="outPoint1"></param>
		/// <param name="outPoint2"></param>
		public static void OffsetLine(System.Windows.Point point1, System.Windows.Point point2,
									  double distance, double angleDeg,
									  out System.Windows.Point outPoint1, out System.Windows.Point outPoint2)
		{
			double angleRad = angleDeg / 180 * Math.PI;

			double offsetX = Math.Cos(angleRad) * distance;
			double offsetY = Math.Sin(angleRad) * distance;

			outPoint1 = new System.Windows.Point(point1.X + offsetX, point1.Y + offsetY);
			outPoint2 = new System.Windows.Point(point2.X + offsetX, point2.Y + offsetY);
		}

		/// <summary>
		/// Input points hold UTM easting in X and northing in Y; output points hold longitude in X
		/// and latitude in Y.
		/// </summary>
		public static void ProjectLine(System.Windows.Point pt1, System.Windows.Point pt2, string utmZoneNs,
										  out System.Windows.Point outPt1, out System.Windows.Point outPt2)
		{
			double lat = 0;
			double lnt = 0;


			// convert UTM to LatLong to project to set image CRS
			CoordsConvert.IUTM2LatLon(pt1.Y, pt1.X, utmZoneNs, ref lat, ref lnt);
			outPt1 = new System.Windows.Point(lnt, lat);


			CoordsConvert.IUTM2LatLon(pt2.Y, pt2.X, utmZoneNs, ref lat, ref lnt);
			outPt2 = new System.Windows.Point(lnt, lat);
		}

	}
}
