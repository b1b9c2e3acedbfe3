using System;
using System.Collections.Generic;
using System.Linq;
using GeoImageLib.CoordinateTransform;

namespace GeoImageLib.DataSources
{
    /// <inheritdoc />
    /// <summary>
    /// Represents the XY bounding box of a series of shapes.
    /// </summary>
    public class Extent
    {
        #region Private Properties

        private bool _initialized; //Tracks if any Include(…) calls have been made.

        #endregion Private Properties

        #region Constructors

        ///<summary>
        /// Initializes a new, unspecified instance of the Extent class.
        ///</summary>
        public Extent()
        {
        }

        ///<summary>
        /// Initializes a new instance of the Extent class and sets the <see cref="MinX"/>,<see cref="MinY"/>, <see cref="MaxX"/>, and <see cref="MaxY"/> properties from the
        /// specified sub Extent.
        ///</summary>
        ///<param name="extent">An Extent object that contains the X and Y bounds.</param>
        public Extent(Extent extent)
        {
            // The copy keeps the source's initialized state, so the first Include grows these
            // bounds when the source was initialized.
            this.MinX = extent.MinX;
            this.MaxX = extent.MaxX;
            this.MinY = extent.MinY;
            this.MaxY = extent.MaxY;
            _initialized = extent._initialized;
        }

        public Extent(double x, double y) //Use for creation from initial point.
        {
            MinX = x;
            MinY = y;
            MaxX = x;
            MaxY = y;
            _initialized = true;
        }

        ///<summary>
        /// Initializes a new instance of the Extent class.
        ///</summary>
        ///<param name="minX">The X coordinate of the left bound.</param>
        ///<param name="minY">The Y coordinate of the lower bound.</param>
        ///<param name="maxX">The X coordinate of the right bound.</param>
        ///<param name="maxY">The Y coordinate of the upper bound.</param>
        public Extent(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            _initialized = true;
        }

        #endregion Constructors

        public double MinX { get; set; }

        public double MaxX { get; set; }

        public double MinY { get; set; }

        public double MaxY { get; set; }

        #region Public Properties

        /// <summary>
        /// Clamped to 0 when MaxX is below MinX, so an inverted box never reports a negative width.
        /// </summary>
        public double Width
        {
            get
            {
                var width = MaxX - MinX;
                return width >= 0 ? width : 0;
            }
        }

        public double Height
        {
            get
            {
                var height = MaxY - MinY;
                return height >= 0 ? height : 0;
            }
        }

        /// <summary>
        /// Returns 0 instead of infinity or NaN when there is no height, e.g. for a horizontal line
        /// or a single point.
        /// </summary>
        public double AspectRatio
        {
            get
            {
                if (Height == 0)
                    return 0;
                return Width / Height;
            }
        }

        public double CenterX => (MinX + MaxX) / 2;
        public double CenterY => (MinY + MaxY) / 2;

        #endregion Public Properties

        #region Public Methods

        public void Include(double x, double y)
        {
            Include(x, y, null);
        }

        /// <summary>
        /// The transform runs before the comparisons, so the bounds are kept in output coordinates.
        /// x and y are local copies, so the caller's values are unchanged.
        /// </summary>
        public void Include(double x, double y, ICoordinateTransform transform)
        {
            if (transform != null)
                transform.Transform(ref x, ref y);

            // The first point sets all four bounds. Without this, the default zeros would stay as
            // a bound: points all at x=500 would give MinX 0.
            if (!_initialized) //Chicken-egg initialization.
            {
                MinX = x;
                MaxX = x;
                MinY = y;
                MaxY = y;
                _initialized = true;
                return;
            }

            // The else-if works because MinX <= MaxX always holds after initialization, so one
            // value cannot be both above the maximum and below the minimum.
            if (x > MaxX) //Right
            {
                MaxX = x;
            }
            else if (x < MinX) //Left
            {
                MinX = x;
            }

            if (y > MaxY) //Up
            {
                MaxY = y;
            }
            else if (y < MinY) //Down
            {
                MinY = y;
            }
        }

        public void Include(double[] coordinates)
        {
            Include(coordinates, null);
        }

        public void Include(double[] coordinates, ICoordinateTransform transform)
        {
            if (coordinates == null)
                return;
            // Rounds the length down to an even count, so a trailing unpaired value is ignored: a
            // length of 5 reads 4 values, which is 2 points.
            var length = (coordinates.Length >> 1) << 1;
            for (var i = 0; i < length; i += 2)
                Include(coordinates[i], coordinates[i + 1], transform);
        }

        public void Include(List<double[]> shapes)
        {
            Include(shapes, null);
        }

        public void Include(List<double[]> shapes, ICoordinateTransform transform)
        {
            if (shapes == null)
                return;
            foreach (var shape in shapes)
                Include(shape, transform);
        }

        public void Include(Feature feature)
        {
            Include(feature, null);
        }

        public void Include(Feature feature, ICoordinateTransform transform)
        {
            if (feature == null)
                return;
            foreach (var part in feature.Parts)
                Include(part, transform);
        }

        public void Include(List<Feature> features)
        {
            Include(features, null);
        }

        public void Include(List<Feature> features, ICoordinateTransform transform)
        {
            if (features == null)
                return;
            foreach (var feature in features)
            foreach (var part in feature.Parts)
                Include(part, transform);
        }

        /// <summary>
        /// Only the four corners are transformed. The result is the box around those corners, and
        /// points along the edges are not sampled.
        /// </summary>
        public Extent Transform(ICoordinateTransform transform)
        {
            var extentArray = new double[]
            {
                MinX, MinY,
                MinX, MaxY,
                MaxX, MaxY,
                MaxX, MinY
            };
            extentArray = Utility.Transform(extentArray, transform);
            // Each bound comes from the two corners on that side: MinX from the left pair (0,2),
            // MinY from the bottom pair (1,7), MaxX from the right pair (4,6) and MaxY from the
            // top pair (3,5).
            return new Extent(
                Math.Min(extentArray[0], extentArray[2]),
                Math.Min(extentArray[1], extentArray[7]),
                Math.Max(extentArray[4], extentArray[6]),
                Math.Max(extentArray[3], extentArray[5]));
        }

        #endregion Public Methods

        /// <summary>
        /// Copies only the bounds and leaves _initialized unchanged. On a never-initialized Extent,
        /// the next Include still resets all four bounds.
        /// </summary>
        public void CopyFrom(Extent extent)
        {
            MinX = extent.MinX;
            MaxX = extent.MaxX;
            MinY = extent.MinY;
            MaxY = extent.MaxY;
        }
    }
}
