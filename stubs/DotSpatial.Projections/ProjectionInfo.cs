// Stand-in for DotSpatial.Projections.ProjectionInfo (DotSpatial) written for this project: a coordinate
// system read from an EPSG code, a proj4 string or ESRI well-known text (as a shapefile's .prj holds it),
// written back as proj4 or ESRI text; the coordinate arithmetic is handed on to ProjNET (see Reproject).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DotSpatial.Projections.Transforms;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        private static readonly CoordinateSystemFactory Factory = new CoordinateSystemFactory();

        // A system read from well-known text of a projection that is not described by the fields below.
        private CoordinateSystem _wktSystem;

        public ProjectionInfo()
        {
            GeographicInfo = new GeographicInfo();
            Unit = new LinearUnit();
        }

        public string Name { get; set; }
        public int EpsgCode { get; set; }
        public bool IsLatLon { get; set; }
        public bool IsSouth { get; set; }
        public int? Zone { get; set; }
        public ITransform Transform { get; set; }
        public LinearUnit Unit { get; set; }
        public GeographicInfo GeographicInfo { get; set; }
        public double? CentralMeridian { get; set; }
        public double? LatitudeOfOrigin { get; set; }
        public double? ScaleFactor { get; set; }
        public double FalseEasting { get; set; }
        public double FalseNorthing { get; set; }

        /// <summary>True when the system is described well enough to reproject from or to.</summary>
        public bool IsValid => IsLatLon || Transform != null || _wktSystem != null;

        public static ProjectionInfo FromEpsgCode(int epsgCode)
        {
            string proj4 = null;
            // Only a short list of codes is known here (WGS84 geographic and UTM, a few GRS80
            // systems and their UTM zones, and 27700), and any other code throws, whereas
            // DotSpatial looks codes up in its own much larger table.
            if (epsgCode == 4326)
                proj4 = "+proj=longlat +datum=WGS84 +no_defs";
            else if (epsgCode > 32600 && epsgCode <= 32660)
                proj4 = "+proj=utm +zone=" + (epsgCode - 32600) + " +datum=WGS84 +units=m +no_defs";
            else if (epsgCode > 32700 && epsgCode <= 32760)
                proj4 = "+proj=utm +zone=" + (epsgCode - 32700) + " +south +datum=WGS84 +units=m +no_defs";
            else if (epsgCode == 4283 || epsgCode == 4269 || epsgCode == 4258 || epsgCode == 7844)
                proj4 = "+proj=longlat +ellps=GRS80 +towgs84=0,0,0 +no_defs";
            else if (epsgCode >= 28348 && epsgCode <= 28358)
                proj4 = "+proj=utm +zone=" + (epsgCode - 28300) + " +south +ellps=GRS80 +towgs84=0,0,0 +units=m +no_defs";
            else if (epsgCode >= 7846 && epsgCode <= 7859)
                proj4 = "+proj=utm +zone=" + (epsgCode - 7800) + " +south +ellps=GRS80 +towgs84=0,0,0 +units=m +no_defs";
            else if (epsgCode >= 26901 && epsgCode <= 26923)
                proj4 = "+proj=utm +zone=" + (epsgCode - 26900) + " +ellps=GRS80 +towgs84=0,0,0 +units=m +no_defs";
            else if (epsgCode >= 25828 && epsgCode <= 25838)
                proj4 = "+proj=utm +zone=" + (epsgCode - 25800) + " +ellps=GRS80 +towgs84=0,0,0 +units=m +no_defs";
            else if (epsgCode == 27700)
                proj4 = "+proj=tmerc +lat_0=49 +lon_0=-2 +k=0.9996012717 +x_0=400000 +y_0=-100000 +ellps=airy +towgs84=446.448,-125.157,542.060,0.1502,0.2470,0.8421,-20.4894 +units=m +no_defs";
            if (proj4 == null)
                throw new ArgumentOutOfRangeException(nameof(epsgCode), "EPSG code " + epsgCode + " is not among the coordinate systems this build knows.");
            var info = FromProj4String(proj4);
            info.EpsgCode = epsgCode;
            return info;
        }

        public static ProjectionInfo FromProj4String(string proj4String)
        {
            var info = new ProjectionInfo();
            string ellps = null, datum = null;
            double a = 0, rf = 0, b = 0;
            double[] toWgs84 = null;
            // Unknown keys are skipped; only four projection names, the listed units and three
            // named ellipsoids (or +a with +rf or +b) are understood, and anything else throws
            // NotSupportedException here, while DotSpatial reads many more projections and datums.
            foreach (var token in proj4String.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var term = token.TrimStart('+');
                var eq = term.IndexOf('=');
                var key = eq < 0 ? term : term.Substring(0, eq);
                var value = eq < 0 ? null : term.Substring(eq + 1);
                switch (key)
                {
                    case "proj":
                        info.IsLatLon = value == "longlat" || value == "latlong" || value == "lonlat" || value == "latlon";
                        info.Transform = Transforms.Transform.FromProj4Name(value);
                        if (!info.IsLatLon && info.Transform == null)
                            throw new NotSupportedException("The projection '" + value + "' is not supported.");
                        break;
                    case "zone": info.Zone = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "south": info.IsSouth = true; break;
                    case "lat_0": info.LatitudeOfOrigin = ParseDouble(value); break;
                    case "lon_0": info.CentralMeridian = ParseDouble(value); break;
                    case "k":
                    case "k_0": info.ScaleFactor = ParseDouble(value); break;
                    case "x_0": info.FalseEasting = ParseDouble(value); break;
                    case "y_0": info.FalseNorthing = ParseDouble(value); break;
                    case "ellps": ellps = value; break;
                    case "datum": datum = value; break;
                    case "a": a = ParseDouble(value); break;
                    case "b": b = ParseDouble(value); break;
                    case "rf": rf = ParseDouble(value); break;
                    case "towgs84": toWgs84 = value.Split(',').Select(ParseDouble).ToArray(); break;
                    case "units":
                        switch (value)
                        {
                            case "m": break;
                            case "ft": info.Unit = new LinearUnit { Name = "Foot", Meters = 0.3048 }; break;
                            case "us-ft": info.Unit = new LinearUnit { Name = "Foot_US", Meters = 0.304800609601219 }; break;
                            case "km": info.Unit = new LinearUnit { Name = "Kilometer", Meters = 1000 }; break;
                            case "cm": info.Unit = new LinearUnit { Name = "Centimeter", Meters = 0.01 }; break;
                            case "mm": info.Unit = new LinearUnit { Name = "Millimeter", Meters = 0.001 }; break;
                            case "in": info.Unit = new LinearUnit { Name = "Inch", Meters = 0.0254 }; break;
                            default: throw new NotSupportedException("The unit '" + value + "' is not supported.");
                        }
                        break;
                    case "to_meter":
                        var meters = ParseDouble(value);
                        info.Unit = new LinearUnit { Name = meters == 0.3048 ? "Foot" : meters > 0.3048 && meters < 0.305 ? "Foot_US" : "Unknown", Meters = meters };
                        break;
                }
            }

            var datumInfo = info.GeographicInfo.Datum;
            if (datum == "WGS84" || (datum == null && (ellps == null || ellps == "WGS84") && a == 0))
            {
                datumInfo.Spheroid = Spheroid.FromKnown(Proj4Ellipsoid.WGS_1984);
                datumInfo.Name = datum ?? "WGS84";
            }
            else if (ellps == "GRS80")
                datumInfo.Spheroid = Spheroid.FromKnown(Proj4Ellipsoid.GRS_1980);
            else if (ellps == "airy")
                datumInfo.Spheroid = Spheroid.FromKnown(Proj4Ellipsoid.Airy_1830);
            else if (a > 0 && (rf > 0 || b > 0))
                datumInfo.Spheroid = new Spheroid { Name = "Custom", KnownEllipsoid = Proj4Ellipsoid.Custom, EquatorialRadius = a, InverseFlattening = rf > 0 ? rf : (b == a ? 0 : a / (a - b)) };
            else
                throw new NotSupportedException("The ellipsoid or datum of '" + proj4String + "' is not supported.");
            if (datum != "WGS84")
                datumInfo.ToWGS84 = toWgs84;
            return info;
        }

        /// <summary>Reads ESRI (or OGC) well-known text, as held by a shapefile's .prj file.</summary>
        public static ProjectionInfo FromEsriString(string esriString)
        {
            // ProjNET parses the text here rather than DotSpatial's own reader. Only Transverse
            // Mercator is turned into fields, becoming UTM when its parameters match a zone. Any
            // other projected system is kept whole as ProjNET read it, so its projection fields
            // stay unset.
            var system = Factory.CreateFromWkt(esriString);
            var info = new ProjectionInfo { Name = system.Name };
            GeographicCoordinateSystem gcs;
            if (system is ProjectedCoordinateSystem pcs)
            {
                gcs = pcs.GeographicCoordinateSystem;
                info.Unit = new LinearUnit { Name = pcs.LinearUnit.Name, Meters = pcs.LinearUnit.MetersPerUnit };
                var projection = pcs.Projection;
                if (string.Equals(projection.ClassName, "Transverse_Mercator", StringComparison.OrdinalIgnoreCase))
                {
                    info.CentralMeridian = Parameter(projection, "central_meridian");
                    info.LatitudeOfOrigin = Parameter(projection, "latitude_of_origin");
                    info.ScaleFactor = Parameter(projection, "scale_factor");
                    info.FalseEasting = Parameter(projection, "false_easting") * info.Unit.Meters;
                    info.FalseNorthing = Parameter(projection, "false_northing") * info.Unit.Meters;
                    var zone = (info.CentralMeridian.Value + 183) / 6;
                    if (info.ScaleFactor == 0.9996 && info.LatitudeOfOrigin == 0 && info.FalseEasting == 500000
                        && zone == Math.Floor(zone) && zone >= 1 && zone <= 60 && (info.FalseNorthing == 0 || info.FalseNorthing == 10000000))
                    {
                        info.Transform = new UniversalTransverseMercator();
                        info.Zone = (int)zone;
                        info.IsSouth = info.FalseNorthing == 10000000;
                    }
                    else
                    {
                        info.Transform = new TransverseMercator();
                    }
                }
                else
                {
                    info._wktSystem = system;
                }
            }
            else if (system is GeographicCoordinateSystem geographic)
            {
                gcs = geographic;
                info.IsLatLon = true;
            }
            else
            {
                throw new NotSupportedException("The coordinate system '" + system.Name + "' is not supported.");
            }

            info.GeographicInfo.Name = gcs.Name;
            var horizontalDatum = gcs.HorizontalDatum;
            var ellipsoid = horizontalDatum.Ellipsoid;
            var known = Math.Abs(ellipsoid.SemiMajorAxis - 6378137) < 1e-3 && Math.Abs(ellipsoid.InverseFlattening - 298.257223563) < 1e-6 ? Proj4Ellipsoid.WGS_1984
                : Math.Abs(ellipsoid.SemiMajorAxis - 6378137) < 1e-3 && Math.Abs(ellipsoid.InverseFlattening - 298.257222101) < 1e-6 ? Proj4Ellipsoid.GRS_1980
                : Proj4Ellipsoid.Custom;
            info.GeographicInfo.Datum = new Datum
            {
                Name = horizontalDatum.Name,
                Spheroid = new Spheroid { Name = ellipsoid.Name, KnownEllipsoid = known, EquatorialRadius = ellipsoid.SemiMajorAxis, InverseFlattening = ellipsoid.InverseFlattening },
                ToWGS84 = horizontalDatum.Wgs84Parameters == null ? (known == Proj4Ellipsoid.Custom ? null : new double[] { 0, 0, 0 })
                    : new[] { horizontalDatum.Wgs84Parameters.Dx, horizontalDatum.Wgs84Parameters.Dy, horizontalDatum.Wgs84Parameters.Dz, horizontalDatum.Wgs84Parameters.Ex, horizontalDatum.Wgs84Parameters.Ey, horizontalDatum.Wgs84Parameters.Ez, horizontalDatum.Wgs84Parameters.Ppm }
            };
            if (known == Proj4Ellipsoid.WGS_1984 && horizontalDatum.Wgs84Parameters == null)
                info.GeographicInfo.Datum.ToWGS84 = new double[] { 0, 0, 0 };
            return info;
        }

        public string ToProj4String()
        {
            // A system kept as well-known text has no proj4 form here and throws, unlike
            // DotSpatial, which builds proj4 text from its fields for the systems it reads.
            if (_wktSystem != null)
                throw new NotSupportedException("The coordinate system '" + Name + "' has no proj4 form here.");
            var text = new List<string>();
            if (IsLatLon)
            {
                text.Add("+proj=longlat");
            }
            else
            {
                text.Add("+proj=" + Transform.Proj4Name);
                if (Transform is UniversalTransverseMercator)
                {
                    text.Add("+zone=" + Zone);
                    if (IsSouth)
                        text.Add("+south");
                }
                else
                {
                    if (LatitudeOfOrigin.HasValue) text.Add("+lat_0=" + Format(LatitudeOfOrigin.Value));
                    if (CentralMeridian.HasValue) text.Add("+lon_0=" + Format(CentralMeridian.Value));
                    if (ScaleFactor.HasValue) text.Add("+k=" + Format(ScaleFactor.Value));
                    text.Add("+x_0=" + Format(FalseEasting));
                    text.Add("+y_0=" + Format(FalseNorthing));
                }
            }

            var datum = GeographicInfo.Datum;
            switch (datum.Spheroid.KnownEllipsoid)
            {
                case Proj4Ellipsoid.WGS_1984: text.Add("+ellps=WGS84"); break;
                case Proj4Ellipsoid.GRS_1980: text.Add("+ellps=GRS80"); break;
                case Proj4Ellipsoid.Airy_1830: text.Add("+ellps=airy"); break;
                default: text.Add("+a=" + Format(datum.Spheroid.EquatorialRadius) + " +rf=" + Format(datum.Spheroid.InverseFlattening)); break;
            }
            if (datum.ToWGS84 != null)
                text.Add("+towgs84=" + string.Join(",", datum.ToWGS84.Select(Format)));
            if (!IsLatLon)
                text.Add(Unit.Meters == 1 ? "+units=m" : "+to_meter=" + Format(Unit.Meters));
            text.Add("+no_defs");
            return string.Join(" ", text);
        }

        public string ToEsriString()
        {
            // ESRI text is assembled here only for the four transforms this stub knows, and the
            // prime meridian and angular unit are always written as Greenwich and degrees.
            // DotSpatial writes both from the system's own values. A system kept from well-known
            // text comes back as ProjNET prints it.
            return ToWkt(false);
        }

        /// <summary>The system as ProjNET takes it; for an orthographic projection its geographic system.</summary>
        internal CoordinateSystem ToProjNet()
        {
            if (_wktSystem != null)
                return _wktSystem;
            if (!IsValid)
                throw new InvalidOperationException("The projection is not defined, so points cannot be reprojected from or to it.");
            return Factory.CreateFromWkt(IsLatLon || Transform is Orthographic ? GeographicWkt(true) : ToWkt(true));
        }

        internal bool IsOrthographic => !IsLatLon && Transform is Orthographic;

        private string GeographicWkt(bool withToWgs84)
        {
            var datum = GeographicInfo.Datum;
            var spheroid = datum.Spheroid;
            var toWgs84 = withToWgs84 && datum.ToWGS84 != null
                ? ",TOWGS84[" + string.Join(",", datum.ToWGS84.Concat(Enumerable.Repeat(0.0, 7)).Take(7).Select(Format)) + "]"
                : "";
            return "GEOGCS[\"" + (GeographicInfo.Name ?? "GCS_" + spheroid.Name) + "\",DATUM[\"" + (datum.Name ?? "D_" + spheroid.Name)
                + "\",SPHEROID[\"" + spheroid.Name + "\"," + Format(spheroid.EquatorialRadius) + "," + Format(spheroid.InverseFlattening) + "]" + toWgs84
                + "],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
        }

        private string ToWkt(bool forProjNet)
        {
            if (IsLatLon)
                return GeographicWkt(forProjNet);
            if (_wktSystem != null)
                return _wktSystem.WKT;

            double centralMeridian = CentralMeridian ?? 0, latitudeOfOrigin = LatitudeOfOrigin ?? 0, scale = ScaleFactor ?? 1;
            double falseEasting = FalseEasting, falseNorthing = FalseNorthing;
            if (Transform is UniversalTransverseMercator)
            {
                centralMeridian = Zone.Value * 6 - 183;
                latitudeOfOrigin = 0;
                scale = 0.9996;
                falseEasting = 500000;
                falseNorthing = IsSouth ? 10000000 : 0;
            }

            string projection;
            var parameters = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("False_Easting", falseEasting / Unit.Meters),
                new KeyValuePair<string, double>("False_Northing", falseNorthing / Unit.Meters)
            };
            if (Transform is TransverseMercator)
            {
                projection = "Transverse_Mercator";
                parameters.Add(new KeyValuePair<string, double>("Central_Meridian", centralMeridian));
                parameters.Add(new KeyValuePair<string, double>("Scale_Factor", scale));
                parameters.Add(new KeyValuePair<string, double>("Latitude_Of_Origin", latitudeOfOrigin));
            }
            else
            {
                projection = Transform is Orthographic ? "Orthographic" : "Lambert_Azimuthal_Equal_Area";
                parameters.Add(new KeyValuePair<string, double>(forProjNet ? "Longitude_Of_Center" : "Central_Meridian", centralMeridian));
                parameters.Add(new KeyValuePair<string, double>(forProjNet ? "Latitude_Of_Center" : "Latitude_Of_Origin", latitudeOfOrigin));
            }

            var name = Name;
            if (string.IsNullOrEmpty(name))
                name = Transform is UniversalTransverseMercator ? "UTM_Zone_" + Zone + (IsSouth ? "S" : "N") : projection;
            return "PROJCS[\"" + name + "\"," + GeographicWkt(forProjNet) + ",PROJECTION[\"" + projection + "\"],"
                + string.Concat(parameters.Select(p => "PARAMETER[\"" + p.Key + "\"," + Format(p.Value) + "],"))
                + "UNIT[\"" + Unit.Name + "\"," + Format(Unit.Meters) + "]]";
        }

        private static double Parameter(IProjection projection, string name)
        {
            for (int i = 0; i < projection.NumParameters; i++)
            {
                var parameter = projection.GetParameter(i);
                if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value;
            }
            return 0;
        }

        private static double ParseDouble(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }
}
