namespace GeoImageLib.CoordinateTransform
{
    /// <summary>
    /// Identity transform: values pass through unchanged. It reports zone 0 and an Unknown
    /// hemisphere, meaning no grid zone.
    /// </summary>
    public class NullTransform : ICoordinateTransform
    {
        /// <summary>
        /// Leaves the specified values unchanged.
        /// </summary>
        /// <param name="x">The x value</param>
        /// <param name="y">The y value</param>
        public void Transform(ref double x, ref double y)
        {
        }

        public void Transform(double x, double y, out double outX, out double outY)
        {
            outX = x;
            outY = y;
        }

        public void Transform(float x, float y, out float outX, out float outY)
        {
            outX = x;
            outY = y;
        }

        #region Properties

        public int UtmZone => 0;
        public Hemisphere Hemisphere => Hemisphere.Unknown;

        #endregion Properties
    }
}
