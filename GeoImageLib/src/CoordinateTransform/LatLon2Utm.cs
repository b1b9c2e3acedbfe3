using CommonLib.HelperCode;

namespace GeoImageLib.CoordinateTransform
{
    /// <summary>
    /// A coordinate transform to convert WGS84 lat/lons to UTM.
    /// </summary>
    /// <inheritdoc />
    public class LatLon2Utm : ICoordinateTransform
    {
        #region Fields

        /// <summary>
        /// Shared by all instances. UTMZone is set before every conversion, so each call uses this
        /// instance's zone.
        /// </summary>
        private static readonly CoordsConvert cCon = new CoordsConvert();

        #endregion Fields

        private bool _autoZone;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LatLon2Utm" /> class that will select the zone automatically.
        /// </summary>
        public LatLon2Utm()
        {
            _autoZone = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LatLon2Utm" /> class.
        /// </summary>
        /// <param name="zone">The desired UTM zone, between 1 and 60.</param>
        public LatLon2Utm(int zone)
        {
            UtmZone = zone;
            _autoZone = false;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Takes lon, lat, but CoordsConvert takes lat, lon, so the arguments are swapped here.
        /// </summary>
        public static int GetUtmZone(double lon, double lat)
        {
            return CoordsConvert.IGetUtmZone(lat, lon);
        }

        /// <summary>
        /// On input, x is longitude and y is latitude.
        /// </summary>
        public void Transform(ref double x, ref double y)
        {
            Transform(x, y, out var outX, out var outY);
            x = outX;
            y = outY;
        }

        /// <summary>
        /// Transforms points using CommonLib
        /// </summary>
        public void Transform(double x, double y, out double outX, out double outY)
        {
            // The outputs are passed by ref below, so they must be assigned first.
            outX = 0;
            outY = 0;
            // In automatic mode the zone comes from the first point converted and is then kept.
            // Later points use that zone even if they lie in another one, so all output shares one
            // grid.
            if (_autoZone)
            {
                UtmZone = CoordsConvert.IGetUtmZone(y, x);
                _autoZone = false;
            }
            var hemisphere = string.Empty;
            cCon.UTMZone = UtmZone;
            cCon.ILatLon2UTM(y, x, ref outY, ref outX, ref hemisphere);

            // The hemisphere is fixed by the first conversion that reports N or S. Later points
            // never change it.
            if (Hemisphere != Hemisphere.Unknown)
                return;
            if (hemisphere.EndsWith("N", System.StringComparison.InvariantCultureIgnoreCase))
                Hemisphere = Hemisphere.North;
            else if (hemisphere.EndsWith("S", System.StringComparison.InvariantCultureIgnoreCase))
                Hemisphere = Hemisphere.South;
        }

        #endregion Methods

        #region Properties

        public int UtmZone { get; private set; }

        public Hemisphere Hemisphere { get; private set; }

        #endregion Properties
    }
}
