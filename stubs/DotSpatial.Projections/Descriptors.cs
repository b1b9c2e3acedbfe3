// Stand-in for DotSpatial.Projections (DotSpatial) written for this project: the descriptor classes
// of a projection (geographic info, datum, spheroid, linear unit) with the members the project uses.
namespace DotSpatial.Projections
{
    public enum Proj4Ellipsoid
    {
        Custom,
        GRS_1980,
        Airy_1830,
        WGS_1984
    }

    public class LinearUnit
    {
        public string Name { get; set; } = "Meter";

        /// <summary>Meters per unit of the projected coordinates.</summary>
        public double Meters { get; set; } = 1;
    }

    public class Spheroid
    {
        public string Name { get; set; }
        public Proj4Ellipsoid KnownEllipsoid { get; set; }
        public double EquatorialRadius { get; set; }
        public double InverseFlattening { get; set; }

        internal static Spheroid FromKnown(Proj4Ellipsoid known)
        {
            switch (known)
            {
                case Proj4Ellipsoid.GRS_1980:
                    return new Spheroid { Name = "GRS_1980", KnownEllipsoid = known, EquatorialRadius = 6378137, InverseFlattening = 298.257222101 };
                case Proj4Ellipsoid.Airy_1830:
                    return new Spheroid { Name = "Airy_1830", KnownEllipsoid = known, EquatorialRadius = 6377563.396, InverseFlattening = 299.3249646 };
                default:
                    return new Spheroid { Name = "WGS_1984", KnownEllipsoid = Proj4Ellipsoid.WGS_1984, EquatorialRadius = 6378137, InverseFlattening = 298.257223563 };
            }
        }
    }

    public class Datum
    {
        public string Name { get; set; }
        public Spheroid Spheroid { get; set; } = Spheroid.FromKnown(Proj4Ellipsoid.WGS_1984);

        /// <summary>The seven (or three) Helmert parameters to WGS84, null when none are known.</summary>
        public double[] ToWGS84 { get; set; } = { 0, 0, 0 };
    }

    public class GeographicInfo
    {
        public string Name { get; set; }
        public Datum Datum { get; set; } = new Datum();
    }
}
