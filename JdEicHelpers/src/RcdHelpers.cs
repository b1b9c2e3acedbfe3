/*
 * Reads RCD card folders into models and writes guidance data, flags and setup records onto cards.
 * GetModelForPath loads an existing card, trying the GS2 layout at the given folder and then a GS3
 * profile layout one level up. ExportCurves is the export path: it picks a GS2 or GS3 factory by
 * system type and writes a setup with one client, farm and field through GetSetupStream and
 * CreateMasterSetup. It then writes optional field flags and one stream of AB lines, AB curves,
 * adaptive curved tracks or SWM tracks, chosen by the runtime type of the first path. Curved
 * geometry is first densified in place by normalizePath. It is then written as shape layers whose
 * points are offsets from a reference point or A point, with a slope value set after each point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlOverlays.Models;

using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using MapLib;
using System.Diagnostics;
using NGettext.Wpf;
using CommonLib;

namespace JdEicHelpers
{
    /// <summary>
    /// Stateless static helpers; the only shared state used is the UnitSystemManager and
    /// RepresentationManager singletons, read by key when values are built.
    /// </summary>
    public class RcdHelpers
    {
        /// <summary>
        /// Curve-type labels. GetGuidancePaths and ExportCurves compare them with ordinary string
        /// equality, so callers must pass exactly these texts, including case and spacing.
        /// </summary>
        public static readonly string CURVE_ABLINE = "AB Line";
        public static readonly string CURVE_ABCURVE = "AB Curve";
        public static readonly string CURVE_ADAPTIVECURVE = "Adaptive Curve";
        /// <summary>
        /// When ExportCurves receives this label as curveType, every adaptive curve is merged into
        /// a single curved track instead of one track per curve.
        /// </summary>
        public static readonly string CURVE_ADAPTIVECURVE_ALL = "Adaptive Curve (all in one)";
        public static readonly string CURVE_DITCHTRACKS = "Ditch Tracks";
        public static readonly string CURVE_LEVEETRACKS = "Levee Tracks";
        public static readonly string CURVE_SHAPEFILE = "Shapefile for Trimble";

        /// <summary>
        /// Loads a card model, first as GS2 at rcdFolder, then as GS3 by treating the parent folder
        /// name as the profile and the grandparent as the card root. The returned model may have no
        /// streams, so callers must check GetAllStreams themselves. Throws ArgumentException for a
        /// null, empty or whitespace path.
        /// </summary>
        public static RcdCardModel GetModelForPath(string rcdFolder, Guid hostID)
        {
            if (string.IsNullOrWhiteSpace(rcdFolder))
            {
                throw new ArgumentException("Invalid directory (" + rcdFolder + ")", "rcdFolder");
            }

            RcdModelFactory factory = null;
            RcdCardModel model = null;

            Console.WriteLine("Getting model for path " + rcdFolder);

            // A model with at least one stream counts as a GS2 card and is returned at once;
            // otherwise the GS3 attempt below is made.
            factory = GS2ModelFactory.Create(rcdFolder, hostID, false, true);
            model = factory.CreateCardModel();

            if (model.GetAllStreams().Count > 0)
            {
                Console.WriteLine("*************** GS2");
                return model;
            }

            //try for a GS3 or an SWMS.
            var dir = Path.GetDirectoryName(rcdFolder);
            // Example: rcdFolder "root/profile/RCD" gives dir "root/profile" and profile
            // "profile". With a trailing separator, "root/profile/RCD/" gives dir
            // "root/profile/RCD" and profile "RCD".
            var profile = Path.GetFileName(dir);
            // A folder with no parent name, such as a drive root, yields a null or empty profile;
            // the user is told where to place the RCD folder and the empty GS2 model is returned.
            if (string.IsNullOrEmpty(profile))
            {
                showRcdPlacementMessage();
                return model;
            }

            // The GS3 factory is opened at the grandparent, "root" in the example above, and the
            // profile must be selected before CreateCardModel reads it.
            var gs3ModelFactory = GS3ModelFactory.Create(Path.GetDirectoryName(dir), hostID, false, true);
            gs3ModelFactory.SelectProfile(profile, false);
            model = gs3ModelFactory.CreateCardModel();
            if (model.GetAllStreams().Count > 0)
            {
                Console.WriteLine("*************** GS3");
                return model;
            }

            // The GS3 model is returned whether or not it found streams.
            return model;
        }

        // Kept out of GetModelForPath so the message box types load only when the message is shown.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void showRcdPlacementMessage()
        {
            MessageBoxHelper.Show(Translation._("1. Please check your source data.") + "\n" + Translation._("2. If this is GS3 or SWM. We recommend moving RCD folder to the right place.") + " ex) root/profile/RCD", Translation._("Import failed."));
        }

        /// <summary>
        /// Differs from the factory call in GetModelForPath only in its third argument, which is
        /// true here; both export branches in ExportCurves go through this or CreatGS3ModelFactory.
        /// </summary>
        public static GS2ModelFactory CreatGS2ModelFactory(string cardPath, Guid hostID)
        {
            return GS2ModelFactory.Create(cardPath, hostID, true, true);
        }

        public static GS3ModelFactory CreatGS3ModelFactory(string cardPath, Guid hostID)
        {
            return GS3ModelFactory.Create(cardPath, hostID, true, true);
        }

        /// <summary>
        /// For a GS3 factory with a profile name, adds that profile when the factory doesn't list
        /// it yet; the profile argument has no effect for GS2. The field area is always 10 acres.
        /// </summary>
        public static ISetupStream GetSetupStream(RcdModelFactory factory, string client, string farm, string field, string profile = "")
        {
            if (factory is GS3ModelFactory && !string.IsNullOrEmpty(profile))
            {
                if (!((GS3ModelFactory)factory).AvailableProfiles.Contains(profile))
                {
                    ((GS3ModelFactory)factory).CreateProfile(profile);
                }
            }

            return CreateMasterSetup(factory, client, farm, field, 10);
        }

        /// <summary>
        /// Builds a setup with exactly one client, one farm linked to it and one field linked to
        /// the farm; the client must be created first because CreateFarm takes it, and the farm
        /// before the field.
        /// </summary>
        public static ISetupStream CreateMasterSetup(RcdModelFactory factory, string client, string farm, string field, double fieldAreaInAcres)
        {
            // Create Setup
            ISetupStream setupStream = factory.CreateSetupStream();

            IClient rcdClient = factory.CreateClient(client);
            IFarm rcdFarm = factory.CreateFarm(farm, rcdClient);
            IField rcdField = factory.CreateField(field, rcdFarm, CreateFieldArea(fieldAreaInAcres));


            // Create the setup elements
            setupStream.Setup = factory.CreateSetup();
            // Single-element lists; ExportCurves later reads Setup.Fields[0] and
            // Fields.FirstOrDefault(), so the exported field is always this one.
            setupStream.Setup.Clients = new List<IClient> { rcdClient };
            setupStream.Setup.Farms = new List<IFarm> { rcdFarm };
            setupStream.Setup.Fields = new List<IField> { rcdField };

            // Only GS2 setups get the out-of-box machine and implement types plus one default
            // tractor and one default plow implement; GS3 setups carry no machines or implements.
            if (factory is GS2ModelFactory)
            {
                setupStream.Setup.MachineTypes = factory.CreateOutOfBoxMachineTypes();
                setupStream.Setup.ImplementTypes = factory.CreateOutOfBoxImplementTypes();

                IMachineType machType = factory.CreateOutOfBoxMachineType(MachineType.Tractor);
                setupStream.Setup.Machines = new List<IMachine> { factory.CreateMachine("8320", "tractor-default", machType) };

                IImplementType implType = factory.CreateOutOfBoxImplementType(ImplementType.Plow);
                setupStream.Setup.Implements = new List<IImplement> { factory.CreateImplement("Default_Impl", "impl-default", implType) };
            }

            return setupStream;
        }

        /// <summary>
        /// Axis-aligned bounds of the points, with X used as longitude and Y as latitude, both in
        /// arc degrees.
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<Point> pointList)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            // Example: points (1, 2) and (3, -1) give minX 1, maxX 3, minY -1, maxY 2. An empty
            // list makes LINQ Min throw InvalidOperationException.
            minX = Math.Min(pointList.Min(p => p.X), minX);
            minY = Math.Min(pointList.Min(p => p.Y), minY);
            maxX = Math.Max(pointList.Max(p => p.X), maxX);
            maxY = Math.Max(pointList.Max(p => p.Y), maxY);

            // CreateMBR takes the Y range before the X range, so latitude bounds come first.
            return factory.CreateMBR("arcdeg", "arcdeg", minY, maxY, minX, maxX);
        }
        /// <summary>
        /// Bounds over all lists together; each inner list must be non-empty, since Min and Max
        /// throw on an empty sequence, while an empty outer list leaves the MaxValue and MinValue
        /// starting bounds unchanged.
        /// </summary>
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<List<Point>> listOfPointLists)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (var pointList in listOfPointLists)
            {
                minX = Math.Min(pointList.Min(p => p.X), minX);
                minY = Math.Min(pointList.Min(p => p.Y), minY);
                maxX = Math.Max(pointList.Max(p => p.X), maxX);
                maxY = Math.Max(pointList.Max(p => p.Y), maxY);
            }
            return factory.CreateMBR("arcdeg", "arcdeg", minY, maxY, minX, maxX);
        }
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<XYZPoint> pointList)
        {
            // Z is dropped; only X and Y take part in the bounds.
            return GetMinimumBoundingRectangle(factory, pointList.Select(p => new Point(p.X, p.Y)).ToList());
        }
        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<List<XYZPoint>> listOfPointLists)
        {
            return GetMinimumBoundingRectangle(factory, listOfPointLists.Select(pl => pl.Select(p => new Point(p.X, p.Y)).ToList()).ToList());
        }

        // Helper methods
        public static VariableNumber CreateFieldArea(double acres)
        {
            return CreateVariableNum(10, "ac", acres);
        }
        /// <summary>
        /// Wraps a value in the given representation number with the unit looked up by its symbol
        /// in the unit system, for example "cm" or "arcdeg".
        /// </summary>
        public static VariableNumber CreateVariableNum(int rep, string uom, double val)
        {
            return new VariableNumber(rep, new BaseNumber(val, UnitSystemManager.Instance.UnitOfMeasures[uom]));
        }
        /// <summary>
        /// Three overloads build a defined-type value, taking the representation by number or by
        /// name and the enumeration member by name or by number; the representation found must be a
        /// DefinedRepresentation or the cast throws InvalidCastException.
        /// </summary>
        public static DefinedTypeValue CreateDefinedTypeVal(int rep, string enumRep)
        {
            DefinedRepresentation dr = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            EnumerationMember em = dr.EnumerationMembers[enumRep];
            return new DefinedTypeValue(dr, em);
        }
        public static DefinedTypeValue CreateDefinedTypeVal(int rep, int enumRep)
        {
            DefinedRepresentation dr = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            EnumerationMember em = dr.EnumerationMembers[enumRep];
            return new DefinedTypeValue(dr, em);
        }
        public static DefinedTypeValue CreateDefinedTypeVal(string rep, string enumRep)
        {
            DefinedRepresentation dr = (DefinedRepresentation)RepresentationManager.Instance.Representations[rep];
            EnumerationMember em = dr.EnumerationMembers[enumRep];
            return new DefinedTypeValue(dr, em);
        }

        /// <summary>
        /// Wraps one named point list into the multi-path overload.
        /// </summary>
        public static List<IGuidancePath> GetGuidancePaths(string client, string farm, string field, List<XYZPoint> path, string pathName, List<string> allowableCurveTypes)
        {
            return GetGuidancePaths(client, farm, field, new Tuple<string, List<XYZPoint>>[] { Tuple.Create(pathName, path) }, allowableCurveTypes);
        }

        /// <summary>
        /// Only the first entry of allowableCurveTypes decides the kind of guidance built, and any
        /// further entries are ignored. A null or empty list falls back to ditch tracks. For any
        /// other first entry, including AB Line and the shapefile label, nothing is built and null
        /// is returned.
        /// </summary>
        public static List<IGuidancePath> GetGuidancePaths(string client, string farm, string field, IEnumerable<Tuple<string, List<XYZPoint>>> paths, List<string> allowableCurveTypes)
        {
            List<IGuidancePath> paras = null;
            if (allowableCurveTypes != null && allowableCurveTypes.Count > 0)
            {
                if (allowableCurveTypes[0] == CURVE_DITCHTRACKS || allowableCurveTypes[0] == CURVE_LEVEETRACKS)
                {
                    // Ditch and levee tracks put every path into one SWM track set, so the result
                    // holds a single element.
                    paras = new List<IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(client, farm, field, paths.ToList(), allowableCurveTypes[0]) };
                }
                else if (allowableCurveTypes[0] == CURVE_ADAPTIVECURVE || allowableCurveTypes[0] == CURVE_ADAPTIVECURVE_ALL)
                {
                    paras = new List<IGuidancePath>();
                    // Both adaptive labels produce the same sets here; whether they become one
                    // track or many is decided later by curveType in ExportCurves.
                    paras.AddRange(CreatePathFromPoints.CreateAdaptiveCurveSet(client, farm, field, paths));
                }
                else if (allowableCurveTypes[0] == CURVE_ABCURVE)
                {
                    paras = new List<IGuidancePath>();
                    paras.AddRange(CreatePathFromPoints.CreateABCurveSet(client, farm, field, paths));
                }
            }
            else
            {
                paras = new List<IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(client, farm, field, paths.ToList(), CURVE_DITCHTRACKS) };
            }

            return paras;
        }

        /// <summary>
        /// Writes the setup, then the flags, then the guidance paths, each as its own exported
        /// stream inside the setup stream's using block. The runtime type of paths[0] decides how
        /// all paths are written, so the list is expected to hold a single kind. Adaptive and AB
        /// curve sets are densified in place, so the caller's path objects change.
        /// </summary>
        public static void ExportCurves(string rcdPath, Guid hostId, SystemType systemType, string client, string farm, string field, string profile, List<IGuidancePath> paths, List<PointLabel> markers, string curveType = "")
        {
            Stopwatch watch = Stopwatch.StartNew();

            RcdModelFactory factory = null;

            switch (systemType)
            {
                case SystemType.GS2_1800:
                    // GS2_1800 writes under a "GS2_1800" subfolder named by profile inside
                    // rcdPath, while GS2_2600 and GS3_2630 use rcdPath itself.
                    factory = RcdHelpers.CreatGS2ModelFactory(System.IO.Path.Combine(rcdPath, "GS2_1800", profile), hostId);
                    break;
                case SystemType.GS2_2600:
                    factory = RcdHelpers.CreatGS2ModelFactory(rcdPath, hostId);
                    break;
                case SystemType.GS3_2630:
                    factory = RcdHelpers.CreatGS3ModelFactory(rcdPath, hostId);
                    break;
            }

            // Reached with a null factory for any system type other than the three handled above.
            if (factory == null) { throw new Exception("The model factory cannot be null!"); }

            // The setup must be exported before the other streams, which refer to its field;
            // disposing the stream at the end of the block releases it after every export below.
            using (IRcdStream setupAndOperationalModel = RcdHelpers.GetSetupStream(factory, client, farm, field, profile))
            {
                // Exports the Setup file to the RCD folder in the card
                ((IExport)setupAndOperationalModel).Export();

                //************ MARKERS ***************

                if (markers != null && markers.Count > 0)
                {
                    var rcdMarkers = new List<Tuple<IFlag, Point>>();
                    foreach (var m in markers)
                    {
                        // Labels are cut to their first 20 characters, and the truncated text is
                        // written back into the caller's PointLabel objects.
                        m.Label = m.Label.Length > 20 ? m.Label.Substring(0, 20) : m.Label; //20 characters max for RCD markers

                        rcdMarkers.Add(new Tuple<IFlag, Point>(factory.CreateFlag(m.Label), m.Location));
                    }

                    // Create FieldFlagStream
                    using (IFieldFlagStream fieldFlagStream = factory.CreateFieldFlagStream(setupAndOperationalModel.Setup.Fields.FirstOrDefault(), rcdMarkers.Select(f => f.Item1).ToList()))
                    {
                        // Each flag gets its own session layer whose bounding box collapses to the
                        // flag's single point (min equals max), on the first setup field.
                        foreach (var flag in rcdMarkers)
                        {
                            //Specify the minimum bounding rectangle
                            var mbr = factory.CreateMBR("arcdeg", "arcdeg", flag.Item2.Y, flag.Item2.Y, flag.Item2.X, flag.Item2.X);
                            var flgSessLyr = factory.CreateFlagSessionLayer(setupAndOperationalModel.Setup.Fields.FirstOrDefault().ID, mbr);

                            flgSessLyr.NamedFlag = flag.Item1;

                            // set the ShapeLayer
                            var lyr = new DefPointShapeLayer(UnitSystemManager.Instance.UnitOfMeasures["arcdeg"], UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
                            // One shape with one part and one point, at the marker's X as
                            // longitude and Y as latitude.
                            lyr.NewShape().NewPart().NewPoint().SetXY(flag.Item2.X, flag.Item2.Y);
                            flgSessLyr.ShapeLayer = lyr;

                            //Add this fieldflagLayer to the FlagSessionLayers container.
                            fieldFlagStream.FlagSessionLayers.Add(flgSessLyr);
                        }
                        ((IExport)fieldFlagStream).Export();
                    }
                }

                //************** PATHES **************
                if (paths.Count > 0)
                {
                    // Only paths[0] is type-tested. An empty list writes no guidance stream, and a
                    // type not listed below throws after the setup and flags were already
                    // exported.
                    switch (paths[0])
                    {
                        case ABLine abGuidancePath:
                            // Only the first AB line is exported; any further entries in paths are
                            // not written.
                            using (var importExport = createABLine(factory, setupAndOperationalModel.Setup.Fields[0], abGuidancePath))
                            {
                                ((IExport)importExport).Export();
                            }
                            break;
                        case AdaptiveCurveSet acg:
                            var normalAC = normalizePaths(paths);
                            // True only when curveType is exactly CURVE_ADAPTIVECURVE_ALL; an
                            // empty or other curveType writes one track per curve set.
                            bool createAsSingleTrack = curveType == CURVE_ADAPTIVECURVE_ALL;
                            // Entries that are not AdaptiveCurveSet turn into null through the as
                            // cast.
                            using (var importExport = createCurvedTrackLineStream(factory, setupAndOperationalModel.Setup.Fields[0], normalAC.Select(p => p as AdaptiveCurveSet).ToList(), createAsSingleTrack))
                            {
                                ((IExport)importExport).Export();
                            }
                            break;
                        case ABCurveSet abcg:
                            // Densified like adaptive curves, but every set becomes its own AB
                            // curve in one AB curve stream.
                            var abCurveSets = normalizePaths(paths).Select(c => c as ABCurveSet).ToList();
                            using (var importExport = createAbCurves(factory, setupAndOperationalModel.Setup.Fields[0], abCurveSets))
                            {
                                ((IExport)importExport).Export();
                            }
                            break;
                        case SwmCurveSet swmCurveSet:
                            // Only the first SWM set is exported; CreateSwmTrack in
                            // GetGuidancePaths packs all input paths into that one set.
                            using (var importExport = SwmTracks.CreateSwmTrack(factory, setupAndOperationalModel.Setup.Fields[0], swmCurveSet))
                            {
                                ((IExport)importExport).Export();
                            }
                            break;
                        default:
                            throw new Exception("We cannot handle a path with type of " + paths[0].GetType());
                    }
                }
            }

            // Recorded only when the export finishes, since any exception above skips it; the
            // elapsed time covers factory creation and every stream written.
            Telemetry.TrackRequest("[Export]RCD_" + systemType, watch, true);
        }

        /// <summary>
        /// Builds a field stream holding one AB line from the path's A and B points, heading, shift
        /// components and tram settings, with a spatial projection in latitude and longitude. The
        /// path's TramLineAttribute must be set, since it is read without a null check.
        /// </summary>
        private static IFieldImportExportStream createABLine(RcdModelFactory factory, IField field, ABLine abGuidancePath)
        {
            string pathName = abGuidancePath.Name;
            XYZPoint aPoint = abGuidancePath.APoint;
            XYZPoint bPoint = abGuidancePath.BPoint;
            double heading = abGuidancePath.Heading;
            double easting = abGuidancePath.EastShiftComponent;
            double northing = abGuidancePath.NorthShiftComponent;

            // Create a FieldImportExportStream to hold the data (to export it to the file)
            IFieldImportExportStream fieldImport = factory.CreateFieldImportExportStream(field);

            // Create the ABLines, APoints and BPoints.
            IAPoint aPointRCD = factory.CreateAPoint(aPoint.X, aPoint.Y);
            IBPoint bPointRCD = factory.CreateBPoint(bPoint.X, bPoint.Y);

            List<IABLine> abLines = new List<IABLine>();

            var rcdHeading = CreateVariableNum(3, "arcdeg", heading); //heading in degrees

            // Tram line distance and easting/northing shifts
            VariableNumber tramDistance = CreateVariableNum(127, "cm", easting); // easting shift
            VariableNumber tramEasting = CreateVariableNum(128, "cm", northing); // northing shift

            // Signal type: representation 1005, enumeration member 5017 (AB line)
            DefinedTypeValue rcdSignalType = CreateDefinedTypeVal(1005, 5017);
            IABLine abLine = factory.CreateABLine(pathName, aPointRCD, bPointRCD, rcdSignalType, rcdHeading, tramDistance, tramEasting);

            VariableNumber blmDistanceZone = CreateVariableNum(74, "cm", 10); //10cm - reference
            abLine.SpatialProjection = factory.CreateABLineSpatialProjection(blmDistanceZone, ProjectionType.LatLon);

            abLine.TramLineAttribute = factory.CreateTramLineAttribute(abGuidancePath.TramLineAttribute.TramOffset, abGuidancePath.TramLineAttribute.TramSpacing);

            abLines.Add(abLine);
            fieldImport.ABLines = abLines;

            return fieldImport;
        }
        /// <summary>
        /// Returns a new list of the same length and order, but the entries are the same objects,
        /// densified in place.
        /// </summary>
        private static List<IGuidancePath> normalizePaths(List<IGuidancePath> paths)
        {
            List<IGuidancePath> output = new List<IGuidancePath>(paths.Count);
            foreach (IGuidancePath path in paths)
            {
                output.Add(normalizePath(path));
            }
            return output;
        }
        /// <summary>
        /// Replaces the centre curve of an AB curve set or the curve of an adaptive curve set with
        /// a densified copy and returns the same object; other path types pass through untouched.
        /// </summary>
        private static IGuidancePath normalizePath(IGuidancePath path)
        {
            if (path is ABCurveSet)
            {
                (path as ABCurveSet).CenterCurve = normalizePath((path as ABCurveSet).CenterCurve);
                return path as ABCurveSet;
            }
            else if (path is AdaptiveCurveSet)
            {
                (path as AdaptiveCurveSet).Curve = normalizePath((path as AdaptiveCurveSet).Curve);
                return path as AdaptiveCurveSet;
            }
            return path;
        }
        /// <summary>
        /// Inserts points so that no gap between consecutive points is more than twice maxDistInM,
        /// as measured by HaversineDistance with X as longitude and Y as latitude. Original points
        /// are kept in order, and the last point is added once after the loop.
        /// </summary>
        private static List<XYZPoint> normalizePath(List<XYZPoint> path)
        {
            double maxDistInM = 5;
            List<XYZPoint> newPath = new List<XYZPoint>();
            XYZPoint start;
            XYZPoint end = new XYZPoint();
            for (int i = 0; i < path.Count - 1; i++)
            {
                start = path[i];
                end = path[i + 1];
                newPath.Add(start);

                double distance = SphericalCoordCalcs.HaversineDistance(start.X, start.Y, end.X, end.Y);
                // Example: a 23 m gap gets points at 5, 10 and 15 m along the bearing, and the
                // loop stops when the remaining gap is about 8 m, which is not above 10. A gap
                // between 5 and 10 m is left as is.
                while (distance > 2 * maxDistInM)
                {
                    double originalBearing = SphericalCoordCalcs.HaversineBearing(start.X, start.Y, end.X, end.Y);
                    Point newStart = SphericalCoordCalcs.HaversineDestination(start.X, start.Y, originalBearing, maxDistInM);
                    // Z moves toward end.Z by the fraction maxDistInM/distance of the remaining
                    // gap, so height is interpolated linearly. Example: 5 m out of 23 m moves 5/23
                    // of the Z difference.
                    start = new XYZPoint(newStart.X, newStart.Y, start.Z + maxDistInM/distance*(end.Z - start.Z));
                    newPath.Add(start);
                    distance = SphericalCoordCalcs.HaversineDistance(start.X, start.Y, end.X, end.Y);
                }
            }

            newPath.Add(end);
            return newPath;
        }

        /// <summary>
        /// Stream holding exactly one curved track line built from a single adaptive curve set.
        /// </summary>
        private static IFieldImportExportStream createCurvedTrackLineStream(RcdModelFactory factory, IField field, AdaptiveCurveSet adaptiveCurveSet)
        {
            IFieldImportExportStream fieldImport = factory.CreateFieldImportExportStream(field);
            ICurvedTrackLine rcdPath = createCurvedTrackLine(factory, adaptiveCurveSet);

            // Add this entry to the list of CurvedTrackLines and export it to the field's RCD folder
            fieldImport.CurvedTrackLines = new ICurvedTrackLine[] { rcdPath };

            return fieldImport;
        }
        /// <summary>
        /// With createAsSingleTrack every set goes into one merged track line; otherwise each set
        /// becomes its own track line in the same stream.
        /// </summary>
        private static IFieldImportExportStream createCurvedTrackLineStream(RcdModelFactory factory, IField field, List<AdaptiveCurveSet> adaptiveCurveSets, bool createAsSingleTrack = false)
        {
            IFieldImportExportStream fieldImport = factory.CreateFieldImportExportStream(field);
            if (createAsSingleTrack)
            {
                ICurvedTrackLine rcdTrackL;
                // With more than one set, each set is renamed "All Curves" in the caller's objects
                // before merging, so the merged track takes that name; a single set keeps its
                // name.
                if (adaptiveCurveSets.Count > 1)
                {
                    foreach (AdaptiveCurveSet curveSet in adaptiveCurveSets)
                    {
                        curveSet.Name = "All Curves";
                    }
                }
                rcdTrackL = createCurvedTrackLine(factory, adaptiveCurveSets);

                // Add this entry to the list of CurvedTrackLines and export it to the field's RCD folder
                fieldImport.CurvedTrackLines.Add(rcdTrackL);
            }
            else
            {
                foreach (AdaptiveCurveSet adaptiveCurveSet in adaptiveCurveSets)
                {
                    ICurvedTrackLine rcdTrackL = createCurvedTrackLine(factory, adaptiveCurveSet);

                    // Add this entry to the list of CurvedTrackLines and export it to the field's RCD folder
                    fieldImport.CurvedTrackLines.Add(rcdTrackL);
                }
            }
            return fieldImport;
        }
        /// <summary>
        /// Merged track: the bounding box spans every curve, but the shift components, reference
        /// point, name and signal type come from the first set only, so the list must not be empty.
        /// </summary>
        private static ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, List<AdaptiveCurveSet> adaptiveCurveSets)
        {
            IMBR mbr = GetMinimumBoundingRectangle(factory, adaptiveCurveSets.Select(s => s.Curve).ToList());
            VariableNumber tramDistance = CreateVariableNum(127, "cm", adaptiveCurveSets[0].EastShiftComponent); // easting shift
            VariableNumber tramEasting = CreateVariableNum(128, "cm", adaptiveCurveSets[0].NorthShiftComponent); // northing shift
            ICurvedTrackLine rcdPath = factory.CreateCurvedTrackLine(mbr, factory.CreateSpatialPoint(adaptiveCurveSets[0].RefPoint.X, adaptiveCurveSets[0].RefPoint.Y), tramDistance, tramEasting, adaptiveCurveSets[0].Name);
            setMultiCurvedTrackLineValues(rcdPath, adaptiveCurveSets.Select(s => s.Curve).ToList());
            rcdPath.SignalType = CreateDefinedTypeVal("dtSignalType", adaptiveCurveSets[0].SignalType);
            return rcdPath;
        }
        /// <summary>
        /// Track line for one set: bounds, reference point, shifts, name and signal type all come
        /// from that set.
        /// </summary>
        private static ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, AdaptiveCurveSet adaptiveCurveSet)
        {
            IMBR mbr = GetMinimumBoundingRectangle(factory, adaptiveCurveSet.Curve);
            VariableNumber tramDistance = CreateVariableNum(127, "cm", adaptiveCurveSet.EastShiftComponent); // easting shift
            VariableNumber tramEasting = CreateVariableNum(128, "cm", adaptiveCurveSet.NorthShiftComponent); // northing shift
            ICurvedTrackLine rcdPath = factory.CreateCurvedTrackLine(mbr, factory.CreateSpatialPoint(adaptiveCurveSet.RefPoint.X, adaptiveCurveSet.RefPoint.Y), tramDistance, tramEasting, adaptiveCurveSet.Name);
            setCurvedTrackLineValues(rcdPath, adaptiveCurveSet.Curve);
            rcdPath.SignalType = CreateDefinedTypeVal("dtSignalType", adaptiveCurveSet.SignalType);
            return rcdPath;
        }
        /// <summary>
        /// Writes one shape per curve point, each offset from the track's reference point, and
        /// marks the first point with a different slope value than the rest. The reference point
        /// must already be set on the track line, as CreateCurvedTrackLine does in both callers.
        /// </summary>
        private static void setCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<XYZPoint> curve)
        {
            curvedTrackLine.GeometryType = GeometryType.Line;
            UnitOfMeasure arcdeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            DefShapeLayerBase lyr = null;
            curvedTrackLine.GeometryType = GeometryType.Line;
            lyr = new DefLineShapeLayer(arcdeg, arcdeg);
            curvedTrackLine.Slope = lyr.AddSpatialValueDouble();

            bool first = true;

            foreach (var point in curve)
            {
                // Offsets are point minus reference, with X against longitude and Y against
                // latitude. Example: point (-93.50, 42.10) with reference (-93.48, 42.11) is
                // stored as (-0.02, -0.01).
                lyr.NewShape().NewPart().NewPoint().SetXY(point.X - curvedTrackLine.RefPoint.Longitude.SourceValue, point.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                curvedTrackLine.Slope.Value = first ? 999.90002441 : 1;
                first = false;
            }

            curvedTrackLine.ShapeLayer = lyr;
        }
        /// <summary>
        /// Like setCurvedTrackLineValues but for several curves in one layer. The first point of
        /// each curve is written twice, once with the distinct start slope and once with 1, and
        /// every later point once with 1. Example: curves of 3 and 2 points write 7 points in
        /// total.
        /// </summary>
        private static void setMultiCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<List<XYZPoint>> curves)
        {
            curvedTrackLine.GeometryType = GeometryType.Line;
            UnitOfMeasure arcdeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            DefShapeLayerBase lyr = null;
            curvedTrackLine.GeometryType = GeometryType.Line;
            lyr = new DefLineShapeLayer(arcdeg, arcdeg);
            curvedTrackLine.Slope = lyr.AddSpatialValueDouble();

            foreach (var curve in curves)
            {
                bool first = true;

                foreach (var point in curve)
                {
                    if (first)
                    {
                        lyr.NewShape().NewPart().NewPoint().SetXY(point.X - curvedTrackLine.RefPoint.Longitude.SourceValue, point.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 999.90002441;
                        lyr.NewShape().NewPart().NewPoint().SetXY(point.X - curvedTrackLine.RefPoint.Longitude.SourceValue, point.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 1;
                        first = false;
                    }
                    else
                    {
                        lyr.NewShape().NewPart().NewPoint().SetXY(point.X - curvedTrackLine.RefPoint.Longitude.SourceValue, point.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 1;
                    }
                }
            }

            curvedTrackLine.ShapeLayer = lyr;
        }

        /// <summary>
        /// One AB curve per set, all placed in a single AB curve stream for the field.
        /// </summary>
        private static IFieldABCurveStream createAbCurves(RcdModelFactory factory, IField field, List<ABCurveSet> curveSet)
        {
            IFieldABCurveStream fieldABImport = factory.CreateFieldABCurveStream(field);
            List<IABCurve> curves = new List<IABCurve>();
            foreach (ABCurveSet curve in curveSet)
            {
                curves.Add(createAbCurve(factory, curve));
            }
            fieldABImport.ABCurves = curves;
            return fieldABImport;
        }
        /// <summary>
        /// Writes the AB curve geometry as offsets from the A point: two placeholder points with
        /// slope 0 come first, then the centre curve with slope 999.9 on its first point and 1 on
        /// the rest. Example: a centre curve of 4 points gives NumberOfSegments 3 and 6 points in
        /// the layer.
        /// </summary>
        private static IABCurve createAbCurve(RcdModelFactory factory, ABCurveSet curveSet)
        {
            XYZPoint aPoint = curveSet.APoint;
            XYZPoint bPoint = curveSet.BPoint;
            double northing = curveSet.NorthShiftComponent;
            double easting = curveSet.EastShiftComponent;
            ISpatialPoint aPointRCD = factory.CreateSpatialPoint(aPoint.X, aPoint.Y);
            ISpatialPoint bPointRCD = factory.CreateSpatialPoint(bPoint.X, bPoint.Y);
            IMBR mbr = GetMinimumBoundingRectangle(factory, curveSet.CenterCurve);
            VariableNumber rcdRefPointHeading = CreateVariableNum(73, "arcdeg", curveSet.Heading); //heading in degrees
            VariableNumber rcdTramLineEasting = CreateVariableNum(127, "cm", easting); // easting shift
            VariableNumber rcdTramLineNorthing = CreateVariableNum(128, "cm", northing); // northing shift
            // The name is trimmed of surrounding whitespace; a null name throws here.
            IABCurve abCurve = factory.CreateABCurve(curveSet.Name.Trim(), aPointRCD, bPointRCD, mbr, rcdRefPointHeading, rcdTramLineEasting, rcdTramLineNorthing);
            abCurve.SignalType = CreateDefinedTypeVal("dtSignalType", curveSet.SignalType);
            abCurve.GeometryType = GeometryType.Line;
            // Set how many points are going to be defined for this curve
            abCurve.NumberOfSegments = curveSet.CenterCurve.Count - 1;

            UnitOfMeasure arcdeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            DefShapeLayerBase lyr = new DefPointShapeLayer(arcdeg, arcdeg);

            //3. Create the Slope property
            abCurve.Slope = lyr.AddSpatialValueDouble();

            //4. Create the points
            createPointsForAbCurve(abCurve, lyr, aPoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });
            // Both placeholder calls take the branch of createPointsForAbCurve that writes one
            // fixed point, because their single point equals the placeholder coordinates.
            createPointsForAbCurve(abCurve, lyr, aPoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });
            // The centre curve must be densified already when it arrives from ExportCurves; the A
            // point here only serves as the origin of the offsets.
            createPointsForAbCurve(abCurve, lyr, aPoint, curveSet.CenterCurve);

            //5. Set the curve's shapeLayer
            abCurve.ShapeLayer = lyr;

            // Unlike createABLine, a missing tram attribute is allowed and simply left unset.
            if(curveSet.TramLineAttribute != null)
            {
                abCurve.TramLineAttribute = factory.CreateTramLineAttribute(curveSet.TramLineAttribute.TramOffset, curveSet.TramLineAttribute.TramSpacing);
            }

            return abCurve;
        }

        /// <summary>
        /// Adds path points to the layer as offsets from the A point, or a single placeholder point
        /// with slope 0 when there is nothing to add.
        /// </summary>
        private static void createPointsForAbCurve(IABCurve abCurve, DefShapeLayerBase layer, XYZPoint aPoint, List<XYZPoint> path)
        {
            // The && binds tighter than ||, so the placeholder branch runs for a null path, an
            // empty path, or a path whose first point is exactly (-999.9, -999.9). Exact
            // comparison works because callers build that point from the same literals.
            if (path == null || path.Count == 0 || path[0].X == -999.9 && path[0].Y == -999.9)
            {
                layer.NewShape().NewPart().NewPoint().SetXY(-999.9, -999.9);
                abCurve.Slope.Value = 0;
            }
            else
            {
                for (int i = 0; i < path.Count; i++)
                {
                    // Example: point (10.5, 20.25) with A point (10, 20) is stored as (0.5, 0.25).
                    // The first point gets slope 999.9 and each later point gets 1.
                    layer.NewShape().NewPart().NewPoint().SetXY(path[i].X - aPoint.X, path[i].Y - aPoint.Y);
                    abCurve.Slope.Value = (i == 0 ? 999.9 : 1);
                }
            }
        }
    }
}
