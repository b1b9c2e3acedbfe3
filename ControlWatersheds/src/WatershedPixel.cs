using System;

namespace ControlWatersheds
{
    /// <summary>
    /// Holds one Pixel in a watershed immersion watershed
    /// </summary>
    public class WatershedPixel : IComparable
    {

        #region fields

        /// <summary>
        /// Gets or sets a value indicating the X position in the bitmap.
        /// </summary>
        public int X;

        /// <summary>
        /// Gets or sets a value indicating the Y position in the bitmap.
        /// </summary>
        public int Y;

        /// <summary>
        /// Gets or sets a value indicating the height.
        /// </summary>
        public float Height;
        /// <summary>
        /// Gets or sets a value indicating the label.
        /// </summary>
        public int Label;

        /// <summary>
        /// Gets or sets the distance to the closest MASK.
        /// </summary>
        public int Distance;

        #endregion

        #region constructor

        /// <summary>
        /// Initializes a new instance of the PixelHeight class.
        /// A used let me say "this method is used to create a nullobject"
        /// This is the standard constructor we need for the FictitiousPixelHeight
        /// </summary>
        public WatershedPixel()
        {
            // These values identify the fictitious queue marker; Equals matches it only by X = -1
            // and Y = -1.
            this.X = -1;
            this.Y = -1;
            this.Height = -1000f;
            this.Label = -1000;
            this.Distance = -1000;
        }

        /// <summary>
        /// The height of -1000 is a placeholder; CreatePixelMapAndHeightSortedArray overwrites it.
        /// </summary>
        public WatershedPixel(int x, int y) : this(x, y, -1000)
        {
        }

        /// <summary>
        /// This was before simply called PixelHeight
        /// It is the new standart constructor we want to use for our code,
        /// the empty standart constructor above
        /// sets the fields of the new object to silly values.
        /// It is still the correct approach due the fictitious PixelHeight which equals by definition
        /// a PixelHeight with x =-1 y=-1 etc..
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="height"></param>
        public WatershedPixel(int x, int y, int height)
        {
            this.X = x;
            this.Y = y;
            this.Height = height;
            // New pixels start unlabelled (INIT) with distance 0, which Segment reads as not yet
            // reached.
            this.Label = WatershedsImmersion.INIT;
            this.Distance = 0;
        }
        #endregion

        #region methods

        /// <summary>
        /// Compares the PixelHeight obj to this PixelHeight
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equality uses position only, so two pixels at the same cell are equal whatever their
            // height or label. Passing a non-WatershedPixel throws on the cast.
            WatershedPixel other = (WatershedPixel)obj;
            return X == other.X && Y == other.Y;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals, since equal pixels share the same X.
            return X;
        }

        public int CompareTo(object obj)
        {
            if (!(obj is WatershedPixel))
            {
                throw new ArgumentException("Object is not a WatershedPixel", "obj");
            }
            WatershedPixel other = (WatershedPixel)obj;
            // Orders pixels by height only, which is what Array.Sort uses to build the immersion
            // levels.
            return Height.CompareTo(other.Height);
        }
        #endregion
    }
}
