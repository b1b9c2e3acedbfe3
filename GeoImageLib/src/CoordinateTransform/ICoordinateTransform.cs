/*
 * Contract for converting x,y coordinate pairs and reporting the UTM zone and hemisphere in use.
 */
namespace GeoImageLib.CoordinateTransform
{
    public interface ICoordinateTransform
    {
        /// <summary>
        /// Takes both coordinates by reference, so the result can replace the caller's inputs.
        /// </summary>
        void Transform(ref double x, ref double y);
        void Transform(double x, double y, out double outX, out double outY);

        int UtmZone { get; }
        Hemisphere Hemisphere { get; }
    }
}
