/*
 * Dialog that lets the user pick the coordinate system used when writing a CSV: either a named
 * projection from DotSpatial's known systems, or a local projection built around a benchmark
 * point. Choosing a type ("Geographic" or "Projected") refills the category list and selects its
 * first entry. That in turn refills the sorted projection list and selects its first projection,
 * so one assignment cascades through all three selections via dependency property change
 * callbacks. SetProjectionToUtm and SetProjectionToWgs84 drive the same cascade from code.
 * IsCancelled tells whether OK was pressed, and GetSelectedProjectionInfo turns the current
 * settings into a ProjectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DotSpatial.Projections;
using CommonLib.HelperCode;
using CommonLib;
using CommonWindows.HelperCode;
using ElevationCsvLib;

namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowSelectProjectionForCsvOutput.xaml
    /// </summary>
    public partial class WindowSelectProjectionForCsvOutput : Window
    {
        /// <summary>
        /// These labels are both the entries of ElevationUnitsOptions and the only Units values
        /// GetSelectedProjectionInfo accepts, so renaming one changes both sides together.
        /// </summary>
        public static String METERS_LABEL = "Meters";
        public static String FEET_LABEL = "Feet";
        public static String US_FEET_LABEL = "US Survey Feet";

        #region Properties

        /// <summary>
        /// Registered under the name FileDelimiter, the same name as its CLR wrapper further down;
        /// the default is Comma.
        /// </summary>
        public static readonly DependencyProperty GenericFileDelimitersProperty =
            DependencyProperty.Register("FileDelimiter", typeof(ImportFileDelimiters),
            typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(ImportFileDelimiters.Comma));

        public static readonly DependencyProperty ForceCultureInvariantNumberFormatProperty =
            DependencyProperty.Register("ForceCultureInvariantNumberFormat", typeof(bool),
            typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(true));

        public static readonly DependencyProperty IncludeColumnHeadersProperty =
            DependencyProperty.Register("IncludeColumnHeaders", typeof(bool),
            typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(true));


        /// <summary>
        /// Registered as CoordinateSystemType. GetSelectedProjectionInfo checks only for
        /// NamedSystem, so the LatLon default and every other value take the local benchmark
        /// projection path.
        /// </summary>
        public static readonly DependencyProperty GenericCoordinateSystemTypesProperty =
            DependencyProperty.Register("CoordinateSystemType", typeof(ScopedCoordinateSystemTypes),
            typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(ScopedCoordinateSystemTypes.LatLon));

        public static readonly DependencyProperty LocalProjectionTypeProperty =
          DependencyProperty.Register("LocalProjectionType", typeof(LocalProjectionTypes),
          typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(LocalProjectionTypes.TranverseMercator));


        /// <summary>
        /// This holds the coordinate systems for the window, not the coordinate systems of the site.
        /// </summary>
        public static readonly DependencyProperty CoordinateSystemTypeProperty =
            DependencyProperty.Register("CoordinateSystemTypes", typeof(List<string>),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                new List<string>() { "Geographic", "Projected" },
                new PropertyChangedCallback(OnCoordinateSystemTypePropertyChanged)));

        /// <summary>
        /// Options for the type selector. onSelectedCoordinateSystemTypeChanged recognises only the
        /// two default strings, "Geographic" and "Projected", and throws for anything else selected
        /// from this list.
        /// </summary>
        public List<string> CoordinateSystemTypes
        {
            get { return (List<string>)GetValue(CoordinateSystemTypeProperty); }
            set { SetValue(CoordinateSystemTypeProperty, value); }

        }

        public static void OnCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The default list is one instance created at registration and used as the default value
        /// by every window of this class.
        /// </summary>
        public static readonly DependencyProperty ElevationUnitsOptionsProperty =
          DependencyProperty.Register("ElevationUnitsOptions", typeof(List<String>),
          typeof(WindowSelectProjectionForCsvOutput), new UIPropertyMetadata(
              new List<String>() { METERS_LABEL, FEET_LABEL, US_FEET_LABEL }));

        public List<string> ElevationUnitsOptions
        {
            get { return (List<string>)GetValue(ElevationUnitsOptionsProperty); }
            set { SetValue(ElevationUnitsOptionsProperty, value); }
        }

        /// <summary>
        /// Defaults to METERS_LABEL. Any value other than the three labels makes
        /// GetSelectedProjectionInfo show a message and return null when building a local
        /// projection.
        /// </summary>
        public static readonly DependencyProperty UnitsProperty =
            DependencyProperty.Register("Units", typeof(string),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                METERS_LABEL,
                new PropertyChangedCallback(OnElevationUnitsPropertyChanged)));

        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }

        public static void OnElevationUnitsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// This holds the coordinate system categories for the window, not the coordinate systems
        /// categories of the site.
        /// </summary>
        public static readonly DependencyProperty CoordinateSystemCategoriesProperty =
            DependencyProperty.Register("CoordinateSystemCategories", typeof(List<string>),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                new List<string>(),
                new PropertyChangedCallback(OnCoordinateSystemCategoriesPropertyChanged)));

        /// <summary>
        /// Filled by onSelectedCoordinateSystemTypeChanged with the category names of the chosen
        /// type; SetProjectionToUtm and SetProjectionToWgs84 search it by exact name.
        /// </summary>
        public List<string> CoordinateSystemCategories
        {
            get { return (List<string>)GetValue(CoordinateSystemCategoriesProperty); }
            set { SetValue(CoordinateSystemCategoriesProperty, value); }
        }

        public static void OnCoordinateSystemCategoriesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Starts as an empty string. The callback runs only on a change, so the default never
        /// reaches the switch that throws on unknown types.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemTypeProperty =
            DependencyProperty.Register("SelectedCoordinateSystemType", typeof(string),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                String.Empty,
                new PropertyChangedCallback(OnSelectedCoordinateSystemTypePropertyChanged)));

        public string SelectedCoordinateSystemType
        {
            get { return (string)GetValue(SelectedCoordinateSystemTypeProperty); }
            set { SetValue(SelectedCoordinateSystemTypeProperty, value); }
        }

        public static void OnSelectedCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).onSelectedCoordinateSystemTypeChanged();
        }

        /// <summary>
        /// Starts null. A null category is ignored by onSelectedCoordinateSystemCategoryChanged,
        /// which leaves Projections and SelectedProjection as they were.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemCategoryProperty =
            DependencyProperty.Register("SelectedCoordinateSystemCategory", typeof(string),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                null,
                new PropertyChangedCallback(OnSelectedCoordinateSystemCategoryPropertyChanged)));

        public string SelectedCoordinateSystemCategory
        {
            get { return (string)GetValue(SelectedCoordinateSystemCategoryProperty); }
            set { SetValue(SelectedCoordinateSystemCategoryProperty, value); }
        }

        public static void OnSelectedCoordinateSystemCategoryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).onSelectedCoordinateSystemCategoryChanged();
        }

        /// <summary>
        /// Holds wrappers for every projection of the selected category, sorted by name. Each
        /// category change replaces the whole list with a new one rather than editing it in place.
        /// </summary>
        public static readonly DependencyProperty ProjectionsProperty =
            DependencyProperty.Register("Projections", typeof(List<ProjectionInfoHolder>),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                new List<ProjectionInfoHolder>(),
                new PropertyChangedCallback(OnProjectionsPropertyChanged)));

        public List<ProjectionInfoHolder> Projections
        {
            get { return (List<ProjectionInfoHolder>)GetValue(ProjectionsProperty); }
            set { SetValue(ProjectionsProperty, value); }
        }

        public static void OnProjectionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The value GetSelectedProjectionInfo returns for NamedSystem; its change callback calls
        /// updateSelection, which does nothing.
        /// </summary>
        public static readonly DependencyProperty SelectedProjectionProperty =
            DependencyProperty.Register("SelectedProjection", typeof(ProjectionInfoHolder),
            typeof(WindowSelectProjectionForCsvOutput), new FrameworkPropertyMetadata(
                null,
                new PropertyChangedCallback(OnSelectedProjectionPropertyChanged)));

        public ProjectionInfoHolder SelectedProjection
        {
            get { return (ProjectionInfoHolder)GetValue(SelectedProjectionProperty); }
            set { SetValue(SelectedProjectionProperty, value); }
        }

        public static void OnSelectedProjectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).updateSelection();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Maps the chosen type to DotSpatial's list of category names, for example "Projected" to
        /// KnownCoordinateSystems.Projected.Names, and publishes it. The list must not be empty,
        /// because its first entry is read by index below.
        /// </summary>
        private void onSelectedCoordinateSystemTypeChanged()
        {
            List<string> categories = new List<string>();
            switch (SelectedCoordinateSystemType)
            {
                case "Geographic":
                    categories.AddAll(KnownCoordinateSystems.Geographic.Names);
                    break;
                case "Projected":
                    categories.AddAll(KnownCoordinateSystems.Projected.Names);
                    break;
                default:
                    throw new Exception("The coordinate system '" + SelectedCoordinateSystemType + "' could not be grokked?");
            }
            CoordinateSystemCategories = categories;
            // Setting the category triggers onSelectedCoordinateSystemCategoryChanged, so
            // Projections and SelectedProjection are refreshed before this method returns. The null
            // first makes it fire even when both types share the first category name.
            SelectedCoordinateSystemCategory = null;
            SelectedCoordinateSystemCategory = CoordinateSystemCategories[0];
        }

        /// <summary>
        /// Resolves the category object from the type currently selected, so
        /// SelectedCoordinateSystemType must already be set, as
        /// onSelectedCoordinateSystemTypeChanged ensures.
        /// </summary>
        private void onSelectedCoordinateSystemCategoryChanged()
        {
            if (SelectedCoordinateSystemCategory != null)
            {
                List<ProjectionInfoHolder> projections = new List<ProjectionInfoHolder>();
                CoordinateSystemCategory category = null;
                switch (SelectedCoordinateSystemType)
                {
                    case "Geographic":
                        category = KnownCoordinateSystems.Geographic.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    case "Projected":
                        category = KnownCoordinateSystems.Projected.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    default:
                        throw new Exception("The coordinate system '" + SelectedCoordinateSystemType + "' could not be grokked?");
                }

                foreach (string name in category.Names)
                {
                    // Each name is turned into its ProjectionInfo and wrapped with a display name
                    // chosen by getProjectionInfoHolder, so blank names get a fallback name before
                    // sorting.
                    projections.Add(getProjectionInfoHolder(category.GetProjection(name)));
                }
                Projections = projections.OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();
                // The first projection after sorting becomes the selection; an empty category
                // would make this index throw.
                SelectedProjection = Projections[0];
            }
        }

        private void updateSelection()
        {
        }

        public WindowSelectProjectionForCsvOutput()
        {
            InitializeComponent();
            this.Loaded += windowSelectProjectionForCsvOutput_Loaded;
        }

        /// <summary>
        /// IsCancelled starts true on every load, so closing the window any way other than the OK
        /// button reports a cancel.
        /// </summary>
        void windowSelectProjectionForCsvOutput_Loaded(object sender, RoutedEventArgs e)
        {
            IsCancelled = true;
            this.DataContext = this; // this line allows us to use binding to properties of this window
        }

        #endregion

        /// <summary>
        /// Selects a WGS 84 UTM projection. Setting the type to "Projected" cascades to the first
        /// category, then the category is set to "UtmWgs1984", which rebuilds Projections for it.
        /// If no category has that name, FirstOrDefault gives null, the category handler skips, and
        /// the search below runs over the projections already loaded.
        /// </summary>
        public void SetProjectionToUtm(int utmZone, string utmNs)
        {
            SelectedCoordinateSystemType = "Projected";
            SelectedCoordinateSystemCategory =
                CoordinateSystemCategories.Where(c => c == "UtmWgs1984").FirstOrDefault();

            // A positive zone is matched on zone number, WGS 84 ellipsoid, Transverse_Mercator
            // transform and hemisphere. Only "S" means south, so (12, "N"), (12, null) and (12,
            // "s") all look for zone 12 north.
            if (utmZone > 0)
            {

                ProjectionInfoHolder projection = Projections
                    .Where(p => p.Projection.Zone == utmZone
                    && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                    && p.Projection.Transform.Name == "Transverse_Mercator"
                    && p.Projection.IsSouth == (utmNs == "S"))
                    .FirstOrDefault();

                // With no match, the selection stays at the first projection chosen by the
                // category change.
                if (projection != null)
                {
                    SelectedProjection = projection;
                }
            }
            else
            {
                // A zone of zero or less falls back to zone 15 north, with the same WGS 84 and
                // transverse Mercator checks.
                ProjectionInfoHolder projection = Projections
                   .Where(p => p.Projection.Zone == 15
                   && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                   && p.Projection.Transform.Name == "Transverse_Mercator"
                   && p.Projection.IsSouth == false)
                   .FirstOrDefault();

                if (projection != null)
                {
                    SelectedProjection = projection;
                }
            }
        }

        /// <summary>
        /// Runs the same cascade on the geographic side: type "Geographic", category "World", then
        /// the projection named "GCS_WGS_1984". If that name is missing, SelectedProjection becomes
        /// null rather than keeping the category's first entry.
        /// </summary>
        public void SetProjectionToWgs84()
        {
            SelectedCoordinateSystemType = "Geographic";
            SelectedCoordinateSystemCategory =
                CoordinateSystemCategories.Where(c => c == "World").FirstOrDefault();
            SelectedProjection = Projections
                  .Where(c => c.Name == "GCS_WGS_1984").FirstOrDefault();
        }

        #region Encapsulation methods

        /// <summary>
        /// Picks the first non-blank of the projection name, its geographic name, its datum name
        /// and its spheroid name. For example, a projection with an empty Name but
        /// GeographicInfo.Name "GCS_X" is listed as "GCS_X". If all four are blank, the name stays
        /// "Unknown" and a telemetry trace records it.
        /// </summary>
        private ProjectionInfoHolder getProjectionInfoHolder(ProjectionInfo projection)
        {
            String name = "Unknown";

            // this first series of if statements takes care of the fact that
            // some projections don't have names but some do. Also the names
            // came from different sources in the names.
            if (!String.IsNullOrWhiteSpace(projection.Name))
            {
                name = projection.Name;
            }
            else if (!String.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
            {
                name = projection.GeographicInfo.Name;
            }
            else if (!String.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
            {
                name = projection.GeographicInfo.Datum.Name;
            }
            else if (!String.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
            {
                name = projection.GeographicInfo.Datum.Spheroid.Name;
            }
            else
            {
                // The null-conditional affects only the trace argument; projection was already
                // dereferenced by the checks above, so it is non-null here.
                CommonLib.Telemetry.TrackTrace("Completely blank projection encountered", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information, "value", projection?.ToString());
            }

            return new ProjectionInfoHolder(name, projection);
        }

        #endregion

        #region Auxillary Local projection crap


        /// <summary>
        /// Set false only by buttonOk_Click, and reset to true each time the window loads.
        /// </summary>
        public bool IsCancelled { get; set; }


        public ImportFileDelimiters FileDelimiter
        {
            get { return (ImportFileDelimiters)GetValue(GenericFileDelimitersProperty); }
            set { SetValue(GenericFileDelimitersProperty, value); }
        }

        public bool ForceCultureInvariantNumberFormat
        {
            get { return (bool)GetValue(ForceCultureInvariantNumberFormatProperty); }
            set { SetValue(ForceCultureInvariantNumberFormatProperty, value); }
        }

        public bool IncludeColumnHeaders
        {
            get { return (bool)GetValue(IncludeColumnHeadersProperty); }
            set { SetValue(IncludeColumnHeadersProperty, value); }
        }

        public ScopedCoordinateSystemTypes CoordinateSystemType
        {
            get { return (ScopedCoordinateSystemTypes)GetValue(GenericCoordinateSystemTypesProperty); }
            set { SetValue(GenericCoordinateSystemTypesProperty, value); }
        }

        /// <summary>
        /// Picks the PROJ.4 projection keyword in GetSelectedProjectionInfo: Orthographic gives
        /// ortho, LambertAzimuthalEqualArea gives laea, and TranverseMercator or any other value
        /// gives tmerc.
        /// </summary>
        public LocalProjectionTypes LocalProjectionType
        {
            get { return (LocalProjectionTypes)GetValue(LocalProjectionTypeProperty); }
            set { SetValue(LocalProjectionTypeProperty, value); }
        }

        /// <summary>
        /// this is expected to be the latitude - something like 54.13244112
        /// </summary>
        public double LocalBenchmarkLatitude { get; set; }
        /// <summary>
        /// this is expected to be the longitude - something like -110.3244112
        /// </summary>
        public double LocalBenchmarkLongitude { get; set; }

        /// <summary>
        /// this is expected to be the northing - something like 5942.2322322
        /// </summary>
        public double LocalBenchmarkNorthing { get; set; }
        /// <summary>
        /// this is expected to be the easting - something like 400232.2232232
        /// </summary>
        public double LocalBenchmarkEasting { get; set;  }

        #endregion

        /// <summary>
        /// Marks the result as accepted before closing; Cancel just closes, leaving IsCancelled
        /// true from Loaded.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Returns the selected named projection for NamedSystem. Otherwise it builds a local
        /// projection centred on the benchmark latitude and longitude, with false easting and
        /// northing equal to the benchmark easting and northing, so the benchmark point projects to
        /// the coordinates the user entered. It returns null after a message when Units is not one
        /// of the three labels.
        /// </summary>
        public ProjectionInfo GetSelectedProjectionInfo()
        {
            ProjectionInfo projection = null;

            if (CoordinateSystemType == ScopedCoordinateSystemTypes.NamedSystem)
            {
                projection = SelectedProjection.Projection;
            }
            else
            {
                double benchmarkLongitude = LocalBenchmarkLongitude;
                double benchmarkLatitude = LocalBenchmarkLatitude;

                // The factors convert benchmark easting and northing from the chosen unit to
                // meters: 0.3048 for the international foot and 0.304800609601219 (1200/3937) for
                // the US survey foot.
                double unitConversion = 1.0;
                string unitLabel = "m";
                if (Units == METERS_LABEL)
                {
                    unitConversion = 1.0;
                    unitLabel = "m";
                }
                else if (Units == FEET_LABEL)
                {
                    unitConversion = 0.3048;
                    unitLabel = "ft";
                }
                else if (Units == US_FEET_LABEL)
                {
                    unitConversion = 0.304800609601219;
                    unitLabel = "us-ft";
                }
                else
                {
                    MessageBox.Show("Your units are not recognized?");
                    return null;
                }

                // PROJ.4 takes x_0 and y_0 in meters whatever +units says, so the entered values
                // are converted first. With Units "Feet" and an easting of 1000, x_0 becomes
                // 304.8, while +units=ft makes the output read back in feet.
                double projectionEasting = LocalBenchmarkEasting * unitConversion;
                double projectionNorthing = LocalBenchmarkNorthing * unitConversion;

                String projectionString = String.Empty;
                switch (LocalProjectionType)
                {
                    case LocalProjectionTypes.Orthographic:
                        // Numbers are written with the invariant culture so the decimal separator
                        // is always a period. Under a culture such as de-DE, a latitude of 54.13
                        // would otherwise become "54,13" and break the string.
                        projectionString = "+proj=ortho +datum=WGS84 +lat_0=" + benchmarkLatitude.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + benchmarkLongitude.ToString(CultureInfo.InvariantCulture) + " +x_0=" + projectionEasting.ToString(CultureInfo.InvariantCulture) + " +y_0=" + projectionNorthing.ToString(CultureInfo.InvariantCulture) + " +units=" + unitLabel + " +no_defs";
                        break;
                    case LocalProjectionTypes.LambertAzimuthalEqualArea:
                        projectionString = "+proj=laea +datum=WGS84 +lat_0=" + benchmarkLatitude.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + benchmarkLongitude.ToString(CultureInfo.InvariantCulture) + " +x_0=" + projectionEasting.ToString(CultureInfo.InvariantCulture) + " +y_0=" + projectionNorthing.ToString(CultureInfo.InvariantCulture) + " +units=" + unitLabel + " +no_defs";
                        break;
                    // Transverse Mercator is also the fallback for any unlisted type.
                    case LocalProjectionTypes.TranverseMercator:
                    default:
                        projectionString = "+proj=tmerc +datum=WGS84 +lat_0=" + benchmarkLatitude.ToString(CultureInfo.InvariantCulture) + " +lon_0=" + benchmarkLongitude.ToString(CultureInfo.InvariantCulture) + " +x_0=" + projectionEasting.ToString(CultureInfo.InvariantCulture) + " +y_0=" + projectionNorthing.ToString(CultureInfo.InvariantCulture) + " +units=" + unitLabel + " +no_defs";
                        break;
                }
                // Parses the assembled string into the DotSpatial projection returned to the
                // caller.
                projection = ProjectionInfo.FromProj4String(projectionString);
            }
            return projection;
        }
    }
}
