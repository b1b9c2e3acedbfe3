using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using GeoImageLib.DataSources;

namespace GeoImageLib
{
	/// <summary>
	/// Converts Geometries into GDI+ shapes
	/// </summary>
	public class Converter
	{
		static readonly Color DEFAULT_LINE_COLOR = Color.Black,
								DEFAULT_POLYGON_COLOR = Color.FromArgb(192, 192, 192),
								DEFAULT_POLYGON_OUTLINE_COLOR = Color.FromArgb(16, 16, 16),
								DEFAULT_MARKER_COLOR = Color.Red;

		const int DEFAULT_IMAGE_MARGIN = 0,
					DEFAULT_LINE_WIDTH = 2,
					DEFAULT_MARKER_SIZE = 7;
		const MarkerShape DEFAULT_MARKER_SHAPE = MarkerShape.Circle;
		const int MAX_MARKER_SIZE = 200;
		const int DEFAULT_JPEG_QUALITY = 90;

		private IDataSource _dataSource;
		private int _imageWidth, _imageHeight;
		private int _specifiedHorizontalMargin, _specifiedVerticalMargin;
		private int _horizontalMargin, _verticalMargin;

		Pen _linePen;
		Brush _polygonFill;
		Pen _polygonOutline;
		Brush _markerFill;
		int _markerSize;

		private int _jpegQuality;

		#region Properties

		/// <summary>
		/// Gets or sets a value indicating whether the image background should be transparent
		/// </summary>
		public bool IsBackgroundColorTransparent
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the background color of the image
		/// </summary>
		public Color BackgroundColor
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether to perform anti-aliasing
		/// </summary>
		public bool AntiAlias
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the line color and width
		/// </summary>
		public Pen LinePen
		{
			get
			{
				if (_linePen == null)
				{
					_linePen = new Pen(Converter.DEFAULT_LINE_COLOR, Converter.DEFAULT_LINE_WIDTH);
				}
				return _linePen;
			}
			set
			{
				if (_linePen != null)
					_linePen.Dispose();
				_linePen = value;
			}
		}

		/// <summary>
		/// Gets or sets the polygon fill brush
		/// </summary>
		public Brush PolygonFill
		{
			get
			{
				if (_polygonFill == null)
				{
					_polygonFill = new SolidBrush(Converter.DEFAULT_POLYGON_COLOR);
				}
				return _polygonFill;
			}
			set
			{
				if (_polygonFill != null)
					_polygonFill.Dispose();
				_polygonFill = value;
			}
		}

		/// <summary>
		/// Gets or sets the polygon outline color and width
		/// </summary>
		public Pen PolygonOutline
		{
			get
			{
				if (_polygonOutline == null)
				{
					_polygonOutline = new Pen(Converter.DEFAULT_POLYGON_OUTLINE_COLOR, 1f);
				}
				return _polygonOutline;
			}
			set
			{
				if (_polygonOutline != null)
					_polygonOutline.Dispose();
				_polygonOutline = value;
			}
		}

		/// <summary>
		/// Gets or sets the marker fill brush
		/// </summary>
		public Brush MarkerFill
		{
			get
			{
				if (_markerFill == null)
				{
					_markerFill = new SolidBrush(Converter.DEFAULT_MARKER_COLOR);
				}
				return _markerFill;
			}
			set
			{
				if (_markerFill != null)
					_markerFill.Dispose();
				_markerFill = value;
			}
		}

		/// <summary>
		/// Gets or sets the marker size. To not draw anything, set this to 0.
		/// </summary>
		public int MarkerSize
		{
			get { return _markerSize; }
			set
			{
				if (value < 0 || value > MAX_MARKER_SIZE)
				{
					throw new ArgumentException("Invalid marker size.", "MarkerSize");
				}
				_markerSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the marker shape
		/// </summary>
		public MarkerShape MarkerShape
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the quality to use when writing a JPEG image
		/// </summary>
		public int JpegQuality
		{
			get
			{
				return _jpegQuality;
			}
			set
			{
				if (value < 0 || value > 100)
				{
					throw new ArgumentException("Invalid value for JPEG quality.", "JpegQuality");
				}

				_jpegQuality = value;
			}
		}

		/// <summary>
		/// Gets the GeoData extent of the image produced the last time the Convert method was used.
		/// </summary>
		public Extent LastExtent { get { return this._lastExtent; } }
		private Extent _lastExtent = new Extent();

		#endregion Properties

		/// <summary>
		/// Constructor
		/// </summary>
		public Converter()
		{
			SetMargin(Converter.DEFAULT_IMAGE_MARGIN);
			BackgroundColor = Color.White;
			AntiAlias = true;
			JpegQuality = Converter.DEFAULT_JPEG_QUALITY;
			MarkerSize = Converter.DEFAULT_MARKER_SIZE;
			MarkerShape = Converter.DEFAULT_MARKER_SHAPE;
		}

		/// <summary>
		/// Converts GeoData into a bitmap.
		/// </summary>
		/// <param name="dataSource">The data to convert</param>
		/// <param name="width">The image width in pixels</param>
		/// <param name="height">The image height in pixels</param>
		/// <returns>A bitmap of the data</returns>
		public Bitmap Convert(IDataSource dataSource, int width, int height)
		{
			return Convert(dataSource, width, height, ref this._lastExtent);
		}

		/// <summary>
		/// Converts GeoData into a bitmap.
		/// </summary>
		/// <param name="dataSource">The data to convert</param>
		/// <param name="width">The image width in pixels</param>
		/// <param name="height">The image height in pixels</param>
		/// <param name="geoExtent">Returns the geo extent of the resulting bitmap</param>
		/// <returns>A bitmap of the data</returns>
		public Bitmap Convert(IDataSource dataSource, int width, int height, ref Extent geoExtent)
		{
			if (dataSource == null)
			{
				throw new ArgumentException("Data source cannot be null.", "dataSource");
			}
			this._dataSource = dataSource;
			this._imageWidth = width;
			this._imageHeight = height;
			this._horizontalMargin = _specifiedHorizontalMargin;
			this._verticalMargin = _specifiedVerticalMargin;
			// The requested size is only a bound: width, height and margins are shrunk or grown
			// here so the drawable area matches the source aspect ratio, and every later transform
			// reads these adjusted fields.
			Converter.adjustOutputSize(dataSource.Extent.AspectRatio, ref this._imageWidth, ref this._imageHeight, ref this._horizontalMargin, ref this._verticalMargin);

			// Bitmap y grows downward, so the bottom-left pixel (0, imageHeight) maps back to the
			// geographic minimum corner and (imageWidth, 0) to the maximum corner.
			Point southWest = new Point(0, this._imageHeight);
			double minX, minY;
			transformFromBitmapSpace(southWest, dataSource.Extent, out minX, out minY);

			Point northEast = new Point(this._imageWidth, 0);
			double maxX, maxY;
			transformFromBitmapSpace(northEast, dataSource.Extent, out maxX, out maxY);

			this._lastExtent.MinX = minX;
			this._lastExtent.MaxX = maxX;
			this._lastExtent.MinY = minY;
			this._lastExtent.MaxY = maxY;

			// The one-argument overload passes _lastExtent itself by ref; copying it onto itself
			// is skipped.
			if (!object.ReferenceEquals(geoExtent, this._lastExtent)) {
				geoExtent.CopyFrom(this._lastExtent);
			}

			// adjustOutputSize clamps negatives to zero, but a computed side can still go negative
			// when the margins exceed it, so this is checked before allocating the Bitmap.
			if (this._imageHeight < 0 || this._imageWidth < 0)
			{
				throw new InvalidOperationException("The image appears to be invalid");
			}

			Bitmap resultImage = new Bitmap(this._imageWidth, this._imageHeight);

			using (Graphics gr = Graphics.FromImage(resultImage))
			{
				drawShapes(gr);
			}

			// Runs after drawing, so any drawn pixel that exactly equals BackgroundColor also
			// becomes transparent.
			if (IsBackgroundColorTransparent)
			{
				resultImage.MakeTransparent(BackgroundColor);
			}

			return resultImage;
		}

		/// <summary>
		/// Sets the margin the given sizes. The margin is traditionally specified in screen coordinates.
		/// Therefore, it is always assumed that vertical = horizontal for terrain images.
		/// </summary>
		/// <param name="margin">The horizontal width, and the vertical height of the margins around the image</param>
		public void SetMargin(int margin)
		{
			SetMargin(margin, margin);
		}

		/// <summary>
		/// Sets the margins the the given sizes. The margins are traditionally specified in screen coordinates.
		/// Therefore, it is always assumed that vertical = horizontal for terrain images.
		/// </summary>
		/// <param name="horizontal">The horizontal width of the margin around the image</param>
		/// <param name="vertical">The vertical height of the margin around the image</param>
		public void SetMargin(int horizontal, int vertical)
		{
			// Negative margins are stored as 0; Convert works on copies of these values, so
			// repeated conversions always start from what was specified.
			this._specifiedHorizontalMargin = horizontal > 0 ? horizontal : 0;
			this._specifiedVerticalMargin = vertical > 0 ? vertical : 0;
		}

		#region Private Methods

		/// <summary>
		/// Draws the shapes onto the Graphics using the draw* methods
		/// </summary>
		/// <param name="gr">Graphics to draw on</param>
		private void drawShapes(Graphics gr)
		{
			gr.SmoothingMode = AntiAlias ? SmoothingMode.AntiAlias : SmoothingMode.HighSpeed;

			gr.Clear(BackgroundColor);

			ShapeType shapeType;
			SymbolInfo symbol = null;
			// The data source is a cursor; it is rewound so every Convert draws all shapes, not
			// just the ones left over from a previous call.
			this._dataSource.ResetShapes();

			List<double[]> shape;
			while ((shape = this._dataSource.GetNextShape(out shapeType, ref symbol)) != null)
			{

				//Mapping polygons use multiple paths to build up a single shape.
				//By combining the paths into a single GraphicsPath, we get correct "hole" rendering.
				GraphicsPath polyPath = null;
				// A single-path polygon is drawn directly; only multi-path polygons need the
				// combined path for the holes.
				if (shape.Count > 1 && shapeType == ShapeType.Polygon)
					polyPath = new GraphicsPath();

				foreach (double[] path in shape)
				{
					//lets first transform the shape into the 'GDI' drawing space
					Point[] gdiShape = this.TransformToBitmapSpace(path, this._dataSource.Extent);

					//now lets draw the shape
					switch (shapeType)
					{
						case (ShapeType.Point):
							drawMarkers(gr, gdiShape, symbol);
							break;
						case (ShapeType.Line):
							drawLine(gr, gdiShape, symbol);
							break;
						case (ShapeType.Polygon):
							if (polyPath != null)
								polyPath.AddPolygon(gdiShape);
							else
								drawPolygon(gr, gdiShape, symbol);
							break;
					}
				}

				if (polyPath != null)
				{
					drawPolygon(gr, polyPath, symbol);
					polyPath.Dispose();
				}

				// GetNextShape takes symbol by ref, so it is reset to keep one shape's symbol from
				// styling the next shape that has none.
				symbol = null;
			}
		}

		/// <summary>
		/// Draws a marker at each of the given points.
		/// </summary>
		/// <param name="gr">Graphics to draw on</param>
		/// <param name="bitmapPoints">The points to mark</param>
		private void drawMarkers(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
		{
			Brush fill;
			MarkerShape markerShape;
			int size;

			if (symbolInfo != null)
			{
				// A fully transparent symbol fill means the marker is not drawn at all.
				if (symbolInfo.FillColor.A == 0)
					return;
				fill = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
				markerShape = symbolInfo.MarkerShape;
				size = symbolInfo.MarkerSize;
			}
			else
			{
				fill = MarkerFill;
				markerShape = MarkerShape;
				size = MarkerSize;
			}

			// Checks the MarkerSize setting, not the per-symbol size, so MarkerSize = 0 suppresses
			// every marker even when a symbol gives its own size.
			if (fill != null && _markerSize > 0)
			{
				// Integer halving: for size 7 the offset is 3, so the shape spans x-3 to x+3 and
				// is centred on the point.
				int markerHalfSize = size / 2;

				// One array is reused for every point to avoid an allocation per marker.
				Point[] triangle = (markerShape == MarkerShape.Triangle) ? new Point[3] : null;
				for (int i = 0; i < bitmapPoints.Length; i++)
				{
					int x = bitmapPoints[i].X;
					int y = bitmapPoints[i].Y;

					switch (markerShape)
					{
						case MarkerShape.Circle:
							gr.FillEllipse(fill, x - markerHalfSize, y - markerHalfSize, size, size);
							break;
						case MarkerShape.Square:
							gr.FillRectangle(fill, x - markerHalfSize, y - markerHalfSize, size, size);
							break;
						case MarkerShape.Triangle:
							triangle[0].X = x - markerHalfSize;
							triangle[0].Y = y + markerHalfSize;
							triangle[1].X = x;
							triangle[1].Y = y - markerHalfSize;
							triangle[2].X = x + markerHalfSize;
							triangle[2].Y = y + markerHalfSize;
							gr.FillPolygon(fill, triangle);
							break;
						default:
							//default to circle
							gr.FillEllipse(fill, x - markerHalfSize, y - markerHalfSize, size, size);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Draws a line through the given points onto the graphics object.
		/// </summary>
		/// <param name="gr">Graphics to draw on</param>
		/// <param name="bitmapPoints">The points of the line</param>
		private void drawLine(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
		{
			Pen linePen;
			if (symbolInfo != null)
			{
				// A transparent symbol line colour skips the line entirely; polygons have no such
				// check and still fill and outline.
				if (symbolInfo.LineColor.A == 0)
					return;

				linePen = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
			}
			else
			{
				linePen = LinePen;
			}

			if (linePen != null)
				gr.DrawLines(linePen, bitmapPoints);
		}

		/// <summary>
		/// Used for multi-path polygons so that overlapping inner paths render as holes under the
		/// path's fill mode.
		/// </summary>
		private void drawPolygon(Graphics gr, GraphicsPath path, SymbolInfo symbolInfo)
		{
			Brush fill;
			Pen outline;

			if (symbolInfo != null)
			{
				fill = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
				outline = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
			}
			else
			{
				fill = PolygonFill;
				outline = PolygonOutline;
			}

			if (fill != null)
				gr.FillPath(fill, path);
			if (outline != null)
				gr.DrawPath(outline, path);
		}

		internal void drawPolygon(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
		{
			Brush fill;
			Pen outline;

			if (symbolInfo != null)
			{
				fill = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
				outline = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
			}
			else
			{
				fill = PolygonFill;
				outline = PolygonOutline;
			}

			if (fill != null)
				gr.FillPolygon(fill, bitmapPoints);
			if (outline != null)
				gr.DrawPolygon(outline, bitmapPoints);
		}

		/// <summary>
		/// Converts the mapShape in map centric terms, to GDI terms, based on the given extent and its Width/Height and
		/// the desired bitmap dimensions (_imageWidth, _imageHeight).
		/// </summary>
		/// <param name="shape">A mapShape to convert</param>
		/// <returns>The scaled points in GDI (bitmap) terms</returns>
		internal Point[] TransformToBitmapSpace(double[] shape, Extent extent)
		{
			double scaleX, scaleY, factor;
			// The drawable area excludes a margin on each side; for a 100-pixel width with a
			// 10-pixel margin, points span x = 10 to 90.
			int width = this._imageWidth - 2 * this._horizontalMargin,
				height = this._imageHeight - 2 * this._verticalMargin;

			// The array holds interleaved x,y pairs, so its point count is half its length; an odd
			// trailing value is ignored.
			int numPoints = shape.Length >> 1;
			int x, y;
			double minX = extent.MinX,
					minY = extent.MinY;

			//avoid divide by 0 exceptions
			double magnitudeX = extent.Width > 0 ? extent.Width : 1,
					magnitudeY = extent.Height > 0 ? extent.Height : 1;

			Point[] pointsBitmap = new Point[numPoints];

			//the array passed to this method contains all
			//X,Y pairs sequentially, so we need
			//sort of an inner loop here - hence, we use ints instead of foreach
			for (int i = 0, j = 0; i < numPoints; i++)
			{
				//b4 transformation
				double b4x = shape[j];
				double b4y = shape[j + 1];

				//transformation to relative terms (i.e. in terms of lower left corner boundry)
				scaleX = (b4x - minX) / magnitudeX;
				scaleY = (b4y - minY) / magnitudeY;

				//transformation to GDI terms (i.e. converting to screen size bitmap space)
				//with Width / Height
				factor = (width * scaleX);
				x = (int)(this._horizontalMargin + factor);

				factor = (height * scaleY);
				// y is flipped: geographic y grows upward, bitmap y grows downward from the top.
				y = (int)(this._imageHeight - this._verticalMargin - factor);

				pointsBitmap[i].X = x;
				pointsBitmap[i].Y = y;

				j += 2;
			}

			return pointsBitmap;
		}

		/// <summary>
		/// Inverse of TransformToBitmapSpace, using the same margins and the same 1-unit fallback
		/// for empty extents.
		/// </summary>
		private void transformFromBitmapSpace(Point point, Extent extent, out double x, out double y)
		{
			double minX = extent.MinX;
			double minY = extent.MinY;
			double magnitudeX = extent.Width > 0 ? extent.Width : 1;
			double magnitudeY = extent.Height > 0 ? extent.Height : 1;

			int width = this._imageWidth - 2 * this._horizontalMargin;
			int height = this._imageHeight - 2 * this._verticalMargin;

			double screenX = point.X;
			double screenY = point.Y;

			// Divides by the drawable width; with zero width this yields infinity or NaN rather
			// than an exception.
			double scaleX = (screenX - this._horizontalMargin) / (double)width;
			x = scaleX * magnitudeX + minX;

			double scaleY = (this._imageHeight - this._verticalMargin - screenY) / (double)height;
			y = scaleY * magnitudeY + minY;
		}

		/// <summary>
		/// Ensures that the image is right sized and that the margin is set to the correct size
		/// </summary>
		/// <param name="imgWidth"></param>
		/// <param name="imgHeight"></param>
		/// <param name="horizontalMargin"></param>
		/// <param name="verticalMargin"></param>
		private static void adjustOutputSize(double sourceAspectRatio, ref int imgWidth, ref int imgHeight, ref int horizontalMargin, ref int verticalMargin)
		{
			if (imgWidth < 0)
			{
				imgWidth = 0;
			}
			if (imgHeight < 0)
			{
				imgHeight = 0;
			}

			if (imgWidth > 0)
			{
				// If the margins would consume the whole side, they are shrunk so at least one
				// pixel remains: width 10 with margin 5 becomes margin 4.
				if (imgWidth <= (horizontalMargin * 2))
				{
					horizontalMargin = (imgWidth - 1) >> 1;
				}
			}
			else if (imgHeight > 0)
			{
				if (imgHeight <= (verticalMargin * 2))
				{
					verticalMargin = (imgHeight - 1) >> 1;
				}
			}
			else
			{
				// At least one dimension must be given; the other can be derived from the aspect
				// ratio.
				throw new ArgumentException("Both image width and height are 0.");
			}

			int actualImgWidth, actualImgHeight;
			bool sizeNeedsAdjusting = true;

			//----------------
			//what if either width or height == 0?
			//if width==0 then height!=0, so we can increase our own greater or equal to boundry by some arbitrary amount respecting
			//our image/margin aspect ratio.
			//----------------
			if (imgWidth == 0)
			{
				// Width was not given: derive it from the height minus margins and the aspect
				// ratio, e.g. ratio 2 and inner height 100 gives inner width 200.
				actualImgHeight = imgHeight - (2 * verticalMargin);

				//only if we actually know the aspect ratio
				if (sourceAspectRatio > 0)
				{
					//(btw, the image/margin AARs are equivilant)
					actualImgWidth = (int)(sourceAspectRatio * actualImgHeight);
					imgWidth = actualImgWidth + (2 * horizontalMargin);

					// A derived side already matches the ratio, so no further fitting is needed.
					sizeNeedsAdjusting = false;
				}
				else
				{
					//make it a square
					imgWidth = imgHeight;
				}
			}
			else if (imgHeight == 0)
			{
				//if height==0 then width!=0, so we can increase our own greater or equal to boundry by some arbitrary amount respecting
				//our image/margin aspect ratio
				actualImgWidth = imgWidth - (2 * horizontalMargin);

				//only if we actually know the aspect ratio
				if (sourceAspectRatio > 0)
				{
					//(btw, the image/margin AARs are equivilant)
					actualImgHeight = (int)(actualImgWidth / sourceAspectRatio);
					imgHeight = actualImgHeight + (2 * verticalMargin);

					sizeNeedsAdjusting = false;
				}
				else
				{
					//make it a square
					imgHeight = imgWidth;
				}
			}

			//----------------
			// Width/Height are both set
			// Adjust width/height to sourceAspectRatio, adjust H/VAR and return
			//----------------
			if (sizeNeedsAdjusting)
			{
				actualImgWidth = imgWidth - (2 * horizontalMargin);
				actualImgHeight = imgHeight - (2 * verticalMargin);

				// Ratio of the drawable area, compared with the source ratio to decide which side
				// to shrink.
				double actualImgAspectRatio = actualImgWidth / (double)actualImgHeight;

				//if ASR==0, then we know either of two things
				//	-the user passed this to us
				//	-the input mapShape had 0 width/height
				//
				// In either case we want:
				// 1. AR = 1.
				// 2. margins referenced to the image-center point
				//	--HAR = width/2
				//	--VAR = height/2
				// 3. return
				if (sourceAspectRatio == 0)
				{
					// An aspect ratio of 0 puts both margins at the image centre, leaving no
					// drawable area.
					horizontalMargin = (imgWidth) >> 1;
					verticalMargin = (imgHeight) >> 1;
					return;
				}

				//at a minimum, actual image width is proportaional to our aspect ratio (RectWidth-MarginWidth)
				if (actualImgAspectRatio >= sourceAspectRatio)
				{
					// The area is too wide: keep the height, narrow the width to height * ratio
					// and split the spare pixels equally into the two horizontal margins.
					double actualImgWidthAcc = actualImgHeight * sourceAspectRatio;
					actualImgWidth = (int)actualImgWidthAcc;

					//set the width margin to half the width that would be 'dissallowed' keeping our aspect ratio
					horizontalMargin = (imgWidth - actualImgWidth) >> 1;

					//if these are equal, the margins would leave no room for the image
					if (horizontalMargin * 2 == imgWidth)
					{
						//so, we fake it trough subtracting 1
						horizontalMargin = (int)Math.Floor((imgWidth - 1) / 2.0);
					}
				}
				//as it turned out, actual Width/Height is proportaional to required width/height aspect ratio
				else
				{
					// The area is too tall: keep the width, lower the height to width / ratio and
					// split the spare pixels into the two vertical margins.
					double actualImgHeightAcc = actualImgWidth / sourceAspectRatio;
					actualImgHeight = (int)actualImgHeightAcc;

					//set the height margin to half the remainder dissallowed
					verticalMargin = (imgHeight - actualImgHeight) >> 1;

					//in case this is accurate for half integers, fake (see horiz. mthod)
					if (verticalMargin * 2 == imgHeight)
					{
						verticalMargin = (int)Math.Floor((imgHeight - 1) / 2.0);
					}
				}
			}
		}
		#endregion
	}
}
