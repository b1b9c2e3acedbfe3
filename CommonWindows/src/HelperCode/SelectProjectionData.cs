/*
 * Holds the state behind a projection picker and turns it into a DotSpatial ProjectionInfo. For
 * named systems, setting SelectedCoordinateSystemType fills CoordinateSystemCategories from
 * DotSpatial's known systems and selects the first category. That selection in turn fills
 * Projections, sorted by name, and selects its first entry. Local systems build a proj4 string
 * from a benchmark latitude and longitude given in degrees, minutes and seconds, plus a false
 * easting and northing; proj4 systems parse text the user entered. Validate computes the decimal
 * benchmark and, for proj4 text, SelectedProjection, which the GetSelectedProjectionInfo methods
 * then read.
 */
using CommonLib.HelperCode;
using DotSpatial.Projections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace CommonWindows.HelperCode
{
    public class SelectProjectionData : NotifyPropertyChanged
    {
        /// <summary>
        /// Chooses the branch taken by Validate and by both GetSelectedProjectionInfo methods.
        /// </summary>
        private GenericCoordinateSystemTypes _coordinateSystemType;
        [Cache(GenericCoordinateSystemTypes.NamedSystem, 100000)]
        public GenericCoordinateSystemTypes CoordinateSystemType
        {
            get { return _coordinateSystemType; }
            set
            {
                setValue(ref _coordinateSystemType, value);
            }
        }

        private LocalProjectionTypes _localProjectionType = LocalProjectionTypes.TranverseMercator;
        [Cache(LocalProjectionTypes.TranverseMercator)]
        public LocalProjectionTypes LocalProjectionType
        {
            get { return _localProjectionType; }
            set
            {
                setValue(ref _localProjectionType, value);
            }
        }

        /// <summary>
        /// The category and projection handlers understand only these two strings; selecting any
        /// other string makes them throw.
        /// </summary>
        private List<string> _coordinateSystemTypes = new List<string>() { "Geographic", "Projected" };
        public List<string> CoordinateSystemTypes
        {
            get { return _coordinateSystemTypes; }
            set
            {
                if (setValue(ref _coordinateSystemTypes, value))
                {
                    // Replacing the list reselects its first entry, which rebuilds categories and
                    // projections; an empty list makes First throw.
                    SelectedCoordinateSystemType = CoordinateSystemTypes.First();
                }
            }
        }

        private List<InteropLengthUnits> _planarUnitsOptions = new List<InteropLengthUnits>()
        {
            InteropLengthUnits.Meters,
            InteropLengthUnits.InternationalFeet,
            InteropLengthUnits.UsSurveyFeet,
            InteropLengthUnits.DecimalDegree,
            InteropLengthUnits.ArcSecond,
            InteropLengthUnits.USSurveyFeetDecimal,
            InteropLengthUnits.USSurveyFeetFractional,
            InteropLengthUnits.Gon,
        };
        /// <summary>
        /// set at caches time or same set once for the menu
        /// </summary>
        public List<InteropLengthUnits> PlanarUnitsOptions
        {
            get { return _planarUnitsOptions; }
            set
            {
                setValue(ref _planarUnitsOptions, value);
            }
        }

        /// <summary>
        /// Used by GetSelectedProjectionInfo for the unit scale of named projections, and for the
        /// false-origin conversion and the +units value of local ones.
        /// </summary>
        private InteropLengthUnits _planarUnits = InteropLengthUnits.Meters;
        [Cache(InteropLengthUnits.Meters)]
        public InteropLengthUnits PlanarUnits
        {
            get { return _planarUnits; }
            set
            {
                setValue(ref _planarUnits, value);
            }
        }

        /// <summary>
        /// Of these options, only Meters and Feet are accepted by the local branch of
        /// GetSelectedProjectionInfoCsv; every other entry makes it throw.
        /// </summary>
        private List<InteropLengthUnits> _elevationUnitsOptions = new List<InteropLengthUnits>()
        {
            InteropLengthUnits.Meters,
            InteropLengthUnits.Feet,
            InteropLengthUnits.DecimalDegree,
            InteropLengthUnits.ArcSecond,
            InteropLengthUnits.USSurveyFeetDecimal,
            InteropLengthUnits.USSurveyFeetFractional,
        };
        /// <summary>
        /// set at caches time or same set once for the menu
        /// </summary>
        public List<InteropLengthUnits> ElevationUnitsOptions
        {
            get { return _elevationUnitsOptions; }
            set
            {
                setValue(ref _elevationUnitsOptions, value);
            }
        }

        private InteropLengthUnits _elevationUnits = InteropLengthUnits.Meters;
        [Cache(InteropLengthUnits.Meters)]
        public InteropLengthUnits ElevationUnits
        {
            get { return _elevationUnits; }
            set
            {
                setValue(ref _elevationUnits, value);
            }
        }

        /// <summary>
        /// Empty until a coordinate system type is selected, then refilled on each type change.
        /// </summary>
        private List<string> _coordinateSystemCategories = new List<string>();
        public List<string> CoordinateSystemCategories
        {
            get { return _coordinateSystemCategories; }
            set { setValue(ref _coordinateSystemCategories, value); }
        }

        /// <summary>
        /// Starts empty, so assigning either known type counts as a change and runs the cascade.
        /// </summary>
        private string _selectedCoordinateSystemType = string.Empty;
        [Cache("Geographic", 150000)]
        public string SelectedCoordinateSystemType
        {
            get { return _selectedCoordinateSystemType; }
            set
            {
                // The handler runs only when setValue returns true, so reassigning the current
                // type leaves the categories and selections as they are.
                if (setValue(ref _selectedCoordinateSystemType, value))
                {
                    onSelectedCoordinateSystemTypeChanged();
                }
            }
        }

        /// <summary>
        /// Null until the type handler runs; a null or empty value makes the category handler do
        /// nothing.
        /// </summary>
        private string _selectedCoordinateSystemCategory;
        [Cache("World", 200000)]
        public string SelectedCoordinateSystemCategory
        {
            get { return _selectedCoordinateSystemCategory; }
            set
            {
                if (setValue(ref _selectedCoordinateSystemCategory, value))
                {
                    onSelectedCoordinateSystemCategoryChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilt for each category; SelectedProjectionName and the SetProjection methods search
        /// only within this list.
        /// </summary>
        private List<ProjectionInfoHolder> _projections = new List<ProjectionInfoHolder>();
        public List<ProjectionInfoHolder> Projections
        {
            get { return _projections; }
            set { setValue(ref _projections, value); }
        }

        /// <summary>
        /// Don't use this to store index needs to be projection!!
        /// </summary>
        [Cache("GCS_WGS_1984", 300000)]
        public string SelectedProjectionName
        {
            // Gives an empty string when no projection is selected.
            get { return SelectedProjection?.Name ?? string.Empty; }
            set
            {
                // Case-insensitive lookup in the current Projections, so "gcs_wgs_1984" finds
                // "GCS_WGS_1984" once that category is loaded; an unknown name leaves the
                // selection unchanged.
                var name = Projections.FirstOrDefault(c => c.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                if (name != null)
                {
                    SelectedProjection = name;
                }
            }
        }
        /// <summary>
        /// The NamedSystem branches of both Get methods dereference this, and Validate throws when
        /// it is null for a named system.
        /// </summary>
        private ProjectionInfoHolder _selectedProjection;
        public ProjectionInfoHolder SelectedProjection
        {
            get { return _selectedProjection; }
            set { setValue(ref _selectedProjection, value); }
        }

        /// <summary>
        /// Raw proj4 text for proj4 systems, parsed by Validate and by both Get methods.
        /// </summary>
        private string _selectedProj4 = string.Empty;
        [Cache("")]
        public string SelectedProj4
        {
            get { return _selectedProj4; }
            set { setValue(ref _selectedProj4, value); }
        }

        /// <summary>
        /// Decimal degrees written by CalculateBenchmarkLonLat; the local branches read these
        /// stored values and do not recompute them from the degree, minute and second fields.
        /// </summary>
        private double _localBenchmarkLatitude;
        public double LocalBenchmarkLatitude
        {
            get { return _localBenchmarkLatitude; }
            set { setValue(ref _localBenchmarkLatitude, value); }
        }

        private double _localBenchmarkLongitude;
        public double LocalBenchmarkLongitude
        {
            get { return _localBenchmarkLongitude; }
            set { setValue(ref _localBenchmarkLongitude, value); }
        }

        private double _latitudeDegrees;
        [Cache(0)]
        public double LatitudeDegrees
        {
            get { return _latitudeDegrees; }
            set { setValue(ref _latitudeDegrees, value); }
        }

        private double _latitudeMinutes;
        [Cache(0)]
        public double LatitudeMinutes
        {
            get { return _latitudeMinutes; }
            set { setValue(ref _latitudeMinutes, value); }
        }

        private double _latitudeSeconds;
        [Cache(0)]
        public double LatitudeSeconds
        {
            get { return _latitudeSeconds; }
            set { setValue(ref _latitudeSeconds, value); }
        }

        private double _longitudeDegrees;
        [Cache(0)]
        public double LongitudeDegrees
        {
            get { return _longitudeDegrees; }
            set { setValue(ref _longitudeDegrees, value); }
        }

        private double _longitudeMinutes;
        [Cache(0)]
        public double LongitudeMinutes
        {
            get { return _longitudeMinutes; }
            set { setValue(ref _longitudeMinutes, value); }
        }

        private double _longitudeSeconds;
        [Cache(0)]
        public double LongitudeSeconds
        {
            get { return _longitudeSeconds; }
            set { setValue(ref _longitudeSeconds, value); }
        }

        /// <summary>
        /// Given in PlanarUnits for GetSelectedProjectionInfo and in ElevationUnits for
        /// GetSelectedProjectionInfoCsv.
        /// </summary>
        private double _localBenchmarkNorthing;
        [Cache(0)]
        public double LocalBenchmarkNorthing
        {
            get { return _localBenchmarkNorthing; }
            set { setValue(ref _localBenchmarkNorthing, value); }
        }

        private double _localBenchmarkEasting;
        [Cache(0)]
        public double LocalBenchmarkEasting
        {
            get { return _localBenchmarkEasting; }
            set { setValue(ref _localBenchmarkEasting, value); }
        }

        /// <summary>
        /// Rebuilds the categories for the new type and selects the first one, which cascades into
        /// onSelectedCoordinateSystemCategoryChanged.
        /// </summary>
        private void onSelectedCoordinateSystemTypeChanged()
        {
            // coordinateSystemCategories
            var categories = new List<string>();

            switch (SelectedCoordinateSystemType)
            {
                case "Geographic":
                    categories.AddAll(KnownCoordinateSystems.Geographic.Names);
                    break;

                case "Projected":
                    categories.AddAll(KnownCoordinateSystems.Projected.Names);
                    break;

                default:
                    // Reached for any other type string, including the empty string.
                    throw new Exception($"The coordinate system '{SelectedCoordinateSystemType}' could not be grokked?");
            }

            // Clearing the category first makes the next assignment a change even when the new
            // first category equals the old one, so Projections is always rebuilt. The null
            // assignment itself does nothing, because the category handler skips empty names.
            SelectedCoordinateSystemCategory = null;
            CoordinateSystemCategories = categories;
            // Indexing with [0] throws when the type has no categories.
            SelectedCoordinateSystemCategory = CoordinateSystemCategories[0];
        }

        /// <summary>
        /// Loads every projection of the selected category, sorts them by name and selects the
        /// first.
        /// </summary>
        private void onSelectedCoordinateSystemCategoryChanged()
        {
            // Skipped while either selection is null or empty, as during the reset in the type
            // handler.
            if (!string.IsNullOrEmpty(SelectedCoordinateSystemCategory) && !string.IsNullOrEmpty(SelectedCoordinateSystemType))
            {
                var projections = new List<ProjectionInfoHolder>();
                CoordinateSystemCategory coordinateSystemCategory = null;
                switch (SelectedCoordinateSystemType)
                {
                    case "Geographic":
                        coordinateSystemCategory = KnownCoordinateSystems.Geographic.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    case "Projected":
                        coordinateSystemCategory = KnownCoordinateSystems.Projected.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    default:
                        throw new Exception($"The coordinate system '{SelectedCoordinateSystemType}' could not be grokked?");
                }
                foreach (var p in coordinateSystemCategory.Names)
                {
                    projections.Add(GetProjectionInfoHolder(coordinateSystemCategory.GetProjection(p)));
                }

                Projections = projections.OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();

                // An empty category makes [0] throw.
                SelectedProjection = Projections[0];
            }
        }

        /// <summary>
        /// Labels a projection with the first non-blank name among the projection itself, its
        /// geographic system, its datum and its spheroid, and uses "Unknown" when all of them are
        /// blank.
        /// </summary>
        public static ProjectionInfoHolder GetProjectionInfoHolder(ProjectionInfo projection)
        {
            var projectionName = "Unknown";
            if (!string.IsNullOrWhiteSpace(projection.Name))
            {
                projectionName = projection.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
            {
                projectionName = projection.GeographicInfo.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
            {
                projectionName = projection.GeographicInfo.Datum.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
            {
                projectionName = projection.GeographicInfo.Datum.Spheroid.Name;
            }
            
            return new ProjectionInfoHolder($"{projectionName}", projection);
        }

        /// <summary>
        /// Switches to the projected UtmWgs1984 category and selects the requested zone; returns
        /// true only when IsUtmZone accepts the zone and a matching projection exists.
        /// </summary>
        public bool SetProjectionToUtm(int utmZone, string utmNs)
        {
            var good = false;
            SelectedCoordinateSystemType = "Projected";
            // FirstOrDefault gives null when the category is missing; the null assignment then
            // leaves Projections as loaded for the category selected before it.
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.FirstOrDefault(c => c == "UtmWgs1984");

            if (CoordsConvert.IsUtmZone(utmZone))
            {
                // A match needs the zone, the WGS 84 ellipsoid, a Transverse_Mercator transform
                // and the hemisphere. utmNs "S" requires a southern system and any other text a
                // northern one, so (33, "S") selects only southern zone 33.
                var match = Projections.FirstOrDefault(p => p.Projection.Zone == utmZone 
                      && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                      && p.Projection.Transform.Name == "Transverse_Mercator" 
                      && p.Projection.IsSouth == (utmNs == "S") );
                // Without a match, SelectedProjection keeps the first entry chosen by the category
                // cascade, yet false is returned.
                if (match != null)
                {
                    SelectedProjection = match;
                    good = true;
                }
            }
            return good;
        }

        /// <summary>
        /// Selects GCS_WGS_1984 in the World geographic category; SelectedProjection becomes null
        /// when that name is absent.
        /// </summary>
        public void SetProjectionToWgs84()
        {
            // set default using WGS84
            SelectedCoordinateSystemType = "Geographic";
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.FirstOrDefault(c => c == "World");
            SelectedProjection = Projections.FirstOrDefault(c => c.Name == "GCS_WGS_1984");
        }

        /// <summary>
        /// selectedProjection must not be null. Its name is matched exactly, case-sensitively,
        /// within the newly loaded Projections, and SelectedProjection becomes null when no entry
        /// matches.
        /// </summary>
        public void SetProjectionTo(string selectedCoordinateSystemType, string selectedCoordinateSystemCategory, ProjectionInfoHolder selectedProjection)
        {
            SelectedCoordinateSystemType = selectedCoordinateSystemType;
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.FirstOrDefault(c => c == selectedCoordinateSystemCategory);
            SelectedProjection = Projections.FirstOrDefault(c => c.Name == selectedProjection.Name);
        }

        /// <summary>
        /// Converts degrees, minutes and seconds to decimal degrees, taking the sign from the
        /// degrees part only. For example, -45° 30' 36" gives -(45 + 0.5 + 0.01) = -45.51. A
        /// zero-degree southern or western value cannot carry a sign, so it is read as northern or
        /// eastern.
        /// </summary>
        internal (double Longitude, double Latitude) CalculateBenchmarkLonLat()
        {
            // Also stores the results in LocalBenchmarkLatitude and LocalBenchmarkLongitude, which
            // the local branches of the Get methods read.
            this.LocalBenchmarkLatitude = (this.LatitudeDegrees < 0 ? -1 : 1) * (Math.Abs(this.LatitudeDegrees) + this.LatitudeMinutes / 60 + this.LatitudeSeconds / 3600);//Degree decimal latitude
            this.LocalBenchmarkLongitude = (this.LongitudeDegrees < 0 ? -1 : 1) * (Math.Abs(this.LongitudeDegrees) + this.LongitudeMinutes / 60 + this.LongitudeSeconds / 3600);//Degree decimal longitude;
            return (this.LocalBenchmarkLongitude, this.LocalBenchmarkLatitude);
        }

        /// <summary>
        /// Checks the input for the current CoordinateSystemType and throws
        /// ArgumentOutOfRangeException when it is bad. For local systems it also computes the
        /// decimal benchmark, and for proj4 text it sets SelectedProjection; both Get methods rely
        /// on these values.
        /// </summary>
        public void Validate()
        {
            if (CoordinateSystemType == GenericCoordinateSystemTypes.LocalSystem)
            {
                var (longitude, latitude) = CalculateBenchmarkLonLat();//Degree decimal latitude
                if (latitude < -90 || latitude > 90)//Check if latitude is beyond 90 degree N and S
                {
                    throw new ArgumentOutOfRangeException("latitude", "Sorry, I could not handle your benchmark latitude.");
                }
                // Values above 180 are shifted before the range test: 200 becomes -160 and passes,
                // while 541 becomes 181 and fails. Only the local variable changes.
                if (longitude > 180)
                {
                    longitude -= 360;
                }
                if (longitude < -180 || longitude > 180)//Check if longitude is beyond 180 degree W or E
                {
                    throw new ArgumentOutOfRangeException("longitude", $"Sorry, I could not handle your benchmark longitude.");
                }
            }
            else if (CoordinateSystemType == GenericCoordinateSystemTypes.NamedSystem)
            {
                // A named system needs both a selected holder and a projection inside it.
                if(SelectedProjection?.Projection == null)
                {
                    // throw up because it is bad if they pres ok
                    throw new ArgumentOutOfRangeException("Projection", $"Please select a projection or cancel.");
                }
            }
            else if (CoordinateSystemType == GenericCoordinateSystemTypes.Proj4System)
            {
                // Blank text passes without a projection, and any exception from FromProj4String
                // propagates to the caller.
                if (!string.IsNullOrWhiteSpace(SelectedProj4))
                {
                    var projectionInfo = DotSpatial.Projections.ProjectionInfo.FromProj4String(SelectedProj4);
                    SelectedProjection = GetProjectionInfoHolder(projectionInfo);
                }
            }
        }
        /// <summary>
        /// Builds a new ProjectionInfo for the current CoordinateSystemType and throws
        /// KeyNotFoundException for any other type.
        /// </summary>
        public DotSpatial.Projections.ProjectionInfo GetSelectedProjectionInfo()
        {
            ProjectionInfo Projection;
            switch (CoordinateSystemType)
            {
                case GenericCoordinateSystemTypes.NamedSystem:
                    //Convert the Projection selected by the user to GCS UTM projection string. Note that if user select lat-long then skip
                    Projection = ProjectionInfo.FromProj4String(SelectedProjection.Projection.ToProj4String());
                    Projection.Name = SelectedProjection.Projection.Name;
                    // reset based on the xy units 
                    Projection.Unit.Meters = Units.LengthScaleMeters(PlanarUnits);
                    break;
                case GenericCoordinateSystemTypes.Proj4System:
                    try
                    {
                        Projection = ProjectionInfo.FromProj4String(SelectedProj4);
                    }
                    catch (Exception e)
                    {
                        // Parse errors are shown to the user and null is returned instead of
                        // throwing, so callers must handle null.
                        MessageBoxHelper.Show(e.Message, "Projection Error");
                        Projection = null;
                    }
                    break;
                case GenericCoordinateSystemTypes.LocalSystem:
                    {
                        // These decimal values come from CalculateBenchmarkLonLat, normally
                        // through Validate; the degree, minute and second fields are not read
                        // here.
                        var longDD = LocalBenchmarkLongitude;
                        var latDD = LocalBenchmarkLatitude;

                        // Easting and northing entered in PlanarUnits are converted to meters for
                        // +x_0 and +y_0, while +units carries the abbreviation of PlanarUnits.
                        var furplane = Units.AnyLengthUnits2Meters(PlanarUnits, LocalBenchmarkEasting);
                        var fnorplane = Units.AnyLengthUnits2Meters(PlanarUnits, LocalBenchmarkNorthing);

                        string proj4String;
                        switch (LocalProjectionType)
                        {
                            case LocalProjectionTypes.Orthographic:
                                // Numbers are written with the invariant culture, so the proj4
                                // text always uses a decimal point.
                                proj4String = "+proj=ortho +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + furplane.ToString(CultureInfo.InvariantCulture) + " +y_0=" + fnorplane.ToString(CultureInfo.InvariantCulture) + " +units=" + Units.LengthUnitAbbreviation(PlanarUnits) + " +no_defs";
                                break;
                            case LocalProjectionTypes.LambertAzimuthalEqualArea:
                                proj4String = "+proj=laea +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + furplane.ToString(CultureInfo.InvariantCulture) + " +y_0=" + fnorplane.ToString(CultureInfo.InvariantCulture) + " +units=" + Units.LengthUnitAbbreviation(PlanarUnits) + " +no_defs";
                                break;
                            case LocalProjectionTypes.TranverseMercator:
                            default:
                                // Transverse Mercator also serves any LocalProjectionType value
                                // not listed above.
                                proj4String = "+proj=tmerc +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + furplane.ToString(CultureInfo.InvariantCulture) + " +y_0=" + fnorplane.ToString(CultureInfo.InvariantCulture) + " +units=" + Units.LengthUnitAbbreviation(PlanarUnits) + " +no_defs";
                                break;
                        }

                        Projection = ProjectionInfo.FromProj4String(proj4String);
                        break;
                    }
                default:
                    throw new KeyNotFoundException("Unknown projection");
            }
            return Projection;
        }
        /// <summary>
        /// Differs from GetSelectedProjectionInfo in four ways. Proj4 parse errors propagate
        /// instead of being shown. Named systems return the stored projection object itself. Any
        /// type other than proj4 or named takes the local branch. Local systems scale by
        /// ElevationUnits with fixed factors instead of PlanarUnits.
        /// </summary>
        public ProjectionInfo GetSelectedProjectionInfoCsv()
        {
            ProjectionInfo Projection;
            switch (CoordinateSystemType)
            {
                case GenericCoordinateSystemTypes.Proj4System:
                    Projection = ProjectionInfo.FromProj4String(SelectedProj4);
                    break;
                case GenericCoordinateSystemTypes.NamedSystem:
                    // Callers get the same instance held by SelectedProjection, so any changes
                    // they make show up there.
                    Projection = SelectedProjection.Projection;
                    break;
                case GenericCoordinateSystemTypes.LocalSystem:
                default:
                    {
                        var longDD = LocalBenchmarkLongitude;
                        var latDD = LocalBenchmarkLatitude;

                        double scaleFactor;
                        string proj4Abbr;
                        // The factors give meters per unit: 0.3048 for the international foot and
                        // 0.304800609601219 (1200/3937) for the US survey foot. An easting of 1000
                        // US survey feet becomes 304.800609601219 for +x_0.
                        if (ElevationUnits == InteropLengthUnits.Meters)
                        {
                            scaleFactor = 1;
                            proj4Abbr = "m";
                        }
                        else if (ElevationUnits == InteropLengthUnits.Feet || ElevationUnits == InteropLengthUnits.InternationalFeet)
                        {
                            scaleFactor = 0.3048;
                            proj4Abbr = "ft";
                        }
                        else if (ElevationUnits == InteropLengthUnits.UsSurveyFeet)
                        {
                            scaleFactor = 0.304800609601219;
                            proj4Abbr = "us-ft";
                        }
                        else
                        {
                            // DecimalDegree, ArcSecond, the decimal and fractional survey-feet
                            // options and any other unit end here.
                            throw new ArgumentOutOfRangeException("ElevationUnits", $"Your units are not recognized?");
                        }

                        // The false origin is converted to meters, while +units gets proj4Abbr.
                        var eastingLocalBM = LocalBenchmarkEasting * scaleFactor;
                        var noringLocalBM = LocalBenchmarkNorthing * scaleFactor;

                        string proj4String;
                        switch (LocalProjectionType)
                        {
                            case LocalProjectionTypes.Orthographic:
                                proj4String = "+proj=ortho +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + eastingLocalBM.ToString(CultureInfo.InvariantCulture) + " +y_0=" + noringLocalBM.ToString(CultureInfo.InvariantCulture) + " +units=" + proj4Abbr + " +no_defs";
                                break;
                            case LocalProjectionTypes.LambertAzimuthalEqualArea:
                                proj4String = "+proj=laea +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + eastingLocalBM.ToString(CultureInfo.InvariantCulture) + " +y_0=" + noringLocalBM.ToString(CultureInfo.InvariantCulture) + " +units=" + proj4Abbr + " +no_defs";
                                break;
                            case LocalProjectionTypes.TranverseMercator:
                            default:
                                proj4String = "+proj=tmerc +datum=WGS84 +lat_0=" + latDD.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + longDD.ToString(CultureInfo.InvariantCulture) + " +x_0=" + eastingLocalBM.ToString(CultureInfo.InvariantCulture) + " +y_0=" + noringLocalBM.ToString(CultureInfo.InvariantCulture) + " +units=" + proj4Abbr + " +no_defs";
                                break;
                        }

                        Projection = ProjectionInfo.FromProj4String(proj4String);
                        break;
                    }
            }
            return Projection;
        }
    }

    /// <summary>
    /// GetSelectedProjectionInfo and GetSelectedProjectionInfoCsv map these values to the proj4
    /// names ortho, laea and tmerc.
    /// </summary>
    public enum LocalProjectionTypes
    {
        Orthographic,
        LambertAzimuthalEqualArea,
        TranverseMercator
    }

    /// <summary>
    /// Chooses how the projection is specified: picked from DotSpatial's known systems, built from
    /// a local benchmark, or parsed from proj4 text.
    /// </summary>
    public enum GenericCoordinateSystemTypes
    {
        NamedSystem,
        LocalSystem,
        Proj4System
    }
}
