/*
 * Holds a group of contours that start at distances along a shared start line, along with the
 * settings used to trace them. It raises OnContourSetChangedEvent when selected settings, the
 * contour list or a contour's sweep line change. The set listens to its own PropertyChanged, and
 * sweep line changes are forwarded into the same handler under matching names. Adding or removing
 * a contour replaces the Contours collection and extrapolates the next suggested start distance.
 * Helpers cache a smoothed raster, derive the prevailing slope and uphill direction from the start
 * line, and build polyline shapes for drawing.
 */
#region Using Directives

using ControlLayerManagement.Models;

using CommonLib;
using CommonLib.HelperCode;

using ControlOverlays.HelperCode;

using MapLib;
using MapLib.Design_Tools;

using Microsoft.ApplicationInsights.DataContracts;

using Shapes;
using Shapes2DHelper;

using SurfaceLib.HelperCode;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

#endregion Using Directives

namespace ControlOverlays.ContoursTool.ContourModels
{
    public class ContourSet : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// The set subscribes to its own PropertyChanged, so its setters feed the name filter in
        /// contourSet_PropertyChanged.
        /// </summary>
        public ContourSet()
        {
            PropertyChanged += contourSet_PropertyChanged;
        }

        /// <summary>
        /// A new GUID is generated for each instance at construction and can't be reassigned.
        /// </summary>
        public string UniqueId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Update the calculated contour paths.
        /// </summary>
        private void contourSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the listed names raise OnContourSetChangedEvent; others, such as IsUphill,
            // SelectedContour or ContourDistanceFromA, are ignored. Location and Distance arrive
            // through sweepLine_PropertyChangedRecursive, which calls this handler directly.
            switch (e.PropertyName)
            {
                case nameof(SweepNode.Location):
                case nameof(SweepProfile.Distance):
                case nameof(Contours):
                case nameof(StartLine):
                case nameof(HorizontalStartingSteps):
                case nameof(InitialContourDirection):
                case nameof(SampleDistance):
                case nameof(SlopePercent):
                case nameof(KernelWidth):
                case nameof(ReverseRightGrade):
                    OnContourSetChangedEvent?.Invoke(this, new EventArgs());
                    break;

                default: break;
            }
        }

        private ObservableCollection<Point> _startLine;
        public ObservableCollection<Point> StartLine { get => _startLine; set => setValue(ref _startLine, value); }

        private bool _horizontalStartingSteps;

        public event EventHandler OnContourSetChangedEvent;

        /// <summary>
        /// Also names Contours and ContourDistanceFromA, because switching mode changes which
        /// stored start distance ContourDistanceFromA returns.
        /// </summary>
        public bool HorizontalStartingSteps { get => _horizontalStartingSteps; set => setValue(ref _horizontalStartingSteps, value, nameof(HorizontalStartingSteps), nameof(Contours), nameof(ContourDistanceFromA)); }

        /// <summary>
        /// One remembered distance per stepping mode, so toggling HorizontalStartingSteps back
        /// brings back the earlier value.
        /// </summary>
        private double _contourDistanceFromAHorizontal;

        private double _contourDistanceFromAVertical;

        public double ContourDistanceFromA
        {
            get => HorizontalStartingSteps ? _contourDistanceFromAHorizontal : _contourDistanceFromAVertical;
            set
            {
                if (HorizontalStartingSteps)
                    setValue(ref _contourDistanceFromAHorizontal, value, nameof(ContourDistanceFromA));
                else
                    setValue(ref _contourDistanceFromAVertical, value, nameof(ContourDistanceFromA));
            }
        }

        /// <summary>
        /// Attempt to mitigate 300% duplicate interpolations of smoothing the raked surface
        /// during the sweep line selection phase
        /// </summary>
        private double _kernelWidthForCachedSmooth = -1;

        /// <summary>
        /// The raster last smoothed and its result. Together with the recorded kernel width they
        /// decide whether a call can reuse the cache; the initial -1 width and null raster make the
        /// first call compute.
        /// </summary>
        private RasterStore _rasterStoreForCachedSmooth;
        private RasterStoreFast _cachedSmoothedRaster;

        /// <summary>
        /// Returns the cached smoothed copy unless the effective kernel width or the raster object
        /// differs from the last call. Edits to the cells of the same raster object are not
        /// detected, so the earlier result is returned for them.
        /// </summary>
        internal RasterStoreFast GetSmoothedRasterForContouring(RasterStore raster)
        {
            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            double cellSize = raster.CellHeight;

            // The width is at least one cell height: with cells of height 2 and KernelWidth 1, a
            // width of 2 is used.
            double filterKernelWidth = Math.Max(1 * cellSize, KernelWidth); // KernelWidth is checked for too small elsewhere.
            bool kernelWidthHasChanged = _kernelWidthForCachedSmooth != filterKernelWidth;
            bool rasterHasChanged = _rasterStoreForCachedSmooth != raster;

            if (kernelWidthHasChanged || rasterHasChanged)
            {
                _cachedSmoothedRaster = raster
                    .ToFastRaster()
                    .Clone(PlanarSmoothing.SmoothField(raster.GetGrid(), raster.NullValue, cellSize,
                            0, filterKernelWidth, filterKernelWidth
                        ));

                // The cache keys are recorded only after smoothing completes, so an exception
                // during smoothing leaves the previous keys in place.
                _kernelWidthForCachedSmooth = filterKernelWidth;
                _rasterStoreForCachedSmooth = raster;
            }

            return _cachedSmoothedRaster;
        }

        /// <summary>
        /// AddContourDistance and DeleteContour replace this collection with a new instance, so
        /// anyone holding the old instance won't see later changes.
        /// </summary>
        private ObservableCollection<Contour> _contours = new ObservableCollection<Contour>();
        public ObservableCollection<Contour> Contours { get => _contours; set => setValue(ref _contours, value); }

        private double _sampleDistance = 10;
        public double SampleDistance { get => _sampleDistance; set => setValue(ref _sampleDistance, value); }

        /// <summary>
        /// If the starting point of the contour has changed, we need to update the groups to match,
        /// While allowing the user to change them individually myabe more later.
        /// </summary>
        internal void RefreshContourHydraulicsUnits()
        {
            foreach (Contour contour in Contours)
            {
                contour.RefreshContourHydraulicsUnits();
            }
        }

        private double _slopePercent = .2;
        public double SlopePercent { get => _slopePercent; set => setValue(ref _slopePercent, value); }

        private Contour _selectedContourSpec;

        /// <summary>
        /// When nothing is selected, reading SelectedContour stores the first contour through the
        /// setter and returns it, so a read can change state. It stays null when Contours is empty
        /// or null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Contour SelectedContour { get => _selectedContourSpec ?? (SelectedContour = Contours?.FirstOrDefault()); set => setValue(ref _selectedContourSpec, value); }

        private double _kernelWidth = 10;

        /// <summary>
        /// A width below one cell height is widened to one cell in GetSmoothedRasterForContouring.
        /// </summary>
        public double KernelWidth { get => _kernelWidth; set => setValue(ref _kernelWidth, value); }

        private bool _reverseRightGrade;

        private Handedness _initialContourDirection = Handedness.Left;
        /// <summary>
        /// The setter pushes the new direction onto every existing contour before storing it. It
        /// also names ReverseRightGrade, whose getter depends on this value.
        /// </summary>
        public Handedness InitialContourDirection
        {
            get => _initialContourDirection;
            set
            {
                foreach (var contour in Contours)
                    contour.Direction = value;

                setValue(ref _initialContourDirection, value, nameof(InitialContourDirection), nameof(ReverseRightGrade));
            }
        }

        /// <summary>
        /// Reads true only when the stored flag is set and the direction is Both. For Left or Right
        /// the flag stays stored but reads as false.
        /// </summary>
        public bool ReverseRightGrade { get => _reverseRightGrade && InitialContourDirection == Handedness.Both; set => setValue(ref _reverseRightGrade, value); }

        private bool _isUphill = true;
        public bool IsUphill { get => _isUphill; set => setValue(ref _isUphill, value); }
        public static readonly Color _contourLineColour = Colors.BlueViolet;

        /// <summary>
        /// Measures the grade between the two ends of the start line on the selected surface and
        /// hands it to every contour. When both ends have elevations, they are used over the full
        /// line length. Otherwise it samples inward from each end to find the first points that
        /// have one. Nothing happens without a surface or with an empty start line.
        /// </summary>
        internal void RefreshPrevailingSlopeAndIsUphill(ElevationLayerVariables selectedSurface)
        {
            if (selectedSurface == null || StartLine == null || !StartLine.Any())
            {
                return;
            }

            // The grade is a percentage despite the variable name: elevations 10 and 12 over 100
            // give 2. It is unsigned, with the direction kept in IsUphill. A zero distance gives
            // grade 0 and leaves IsUphill unchanged.
            void updatePrevailingSlopeFrom(double startElev, double endElev, double distance)
            {
                if (distance > 0)
                {
                    IsUphill = endElev > startElev;
                }
                var slopeDecimal = distance == 0 ? 0 : (100 * Math.Abs(endElev - startElev) / distance);

                foreach (var contour in Contours)
                {
                    contour.SetSectionsPrevailingSlopes(selectedSurface, slopeDecimal);
                }
            }

            // Replace undefined start and end points along the start line
            // For prevailing grade, we only want the defined slope and cras fill area to be calculated.
            var line = StartLine;
            var startLinePt1Orig = StartLine[0];
            var startLinePt2Orig = StartLine[StartLine.Count - 1];
            var startPointElev = selectedSurface.GetElevation(startLinePt1Orig, true); // Fastercalculation if we already know elevations at ends of the line
            var endPointElev = selectedSurface.GetElevation(startLinePt2Orig, true);
            if (startPointElev != null && endPointElev != null)
            {
                updatePrevailingSlopeFrom(startPointElev.Value, endPointElev.Value, line.Length());
                return;
            }
            var pathLen = line.Length();
            // For example, a 100-long line of 5 points gives max(20, 10) = 20 samples and a step
            // of 5.
            var numSamples = Math.Max(20, line.Count * 2); // Min of 20, otherwise 2x the amount of original points.
            var sampleStep = pathLen / numSamples;

            var distanceCalc = 0.0;
            Point? startPoint = null;
            var startElev = 0.0;

            // Walks forward from the start in sampleStep increments until the surface returns an
            // elevation. If none is found, distanceCalc ends at or past pathLen and startPoint
            // stays null, which also keeps the backward loop from running.
            while (distanceCalc < pathLen)
            {
                var pathPoint = line.PointAtDistanceAlongLine(distanceCalc);

                var elev = selectedSurface.GetElevation(pathPoint, true);

                if (elev != null)
                {
                    startPoint = pathPoint;
                    startElev = elev.Value;
                    break;
                }
                distanceCalc += sampleStep;
            }

            var endDistanceCalc = pathLen;
            Point? endPoint = null;
            var endElev = 0.0;

            // Walks back from the end but stops before reaching the forward hit, so the two
            // samples never cross.
            while (endDistanceCalc > distanceCalc)
            {
                var pathPoint = line.PointAtDistanceAlongLine(endDistanceCalc);

                var elev = selectedSurface.GetElevation(pathPoint, true);

                if (elev != null)
                {
                    endPoint = pathPoint;
                    endElev = elev.Value;
                    break;
                }
                endDistanceCalc -= sampleStep;
            }

            // With both hits, the grade uses the distance between them along the line rather than
            // the full length. Otherwise a zero distance yields grade 0 and keeps the previous
            // IsUphill.
            if (startPoint != null && endPoint != null && distanceCalc < endDistanceCalc)  // Second condition should never fail.
            {
                updatePrevailingSlopeFrom(startElev, endElev, endDistanceCalc - distanceCalc);
            }
            else
            {
                updatePrevailingSlopeFrom(startElev, endElev, 0);
            }
        }

        /// <summary>
        /// Adds a contour at ContourDistanceFromA unless one already starts at exactly that
        /// distance; in that case the user is told and nothing is added. Either way, the collection
        /// is then replaced by a copy sorted by StartDistance.
        /// </summary>
        public void AddContourDistance(Contour basedOff)
        {
            if (Contours == null)
            {
                Contours = new ObservableCollection<Contour>();
            }

            if (Contours.Any(contour => contour.StartDistance == ContourDistanceFromA))
            {
                MessageBox.Show("You already have a contour starting at that distance!");
            }
            else
            {
                // With fewer than two start line points, the new contour is placed at distance 0.
                if (StartLine.Count < 2)
                {
                    ContourDistanceFromA = 0;
                }

                Contour contour = Contours.AddR(new Contour(ContourDistanceFromA, InitialContourDirection));

                // When basedOff has a sweep line, the new contour gets a fresh sweep line with the
                // same EndType and Priority and a clone of each profile. Each profile's Tag must
                // be a ContourProfileByNumbers, and its own Clone gives the copy a separate
                // template.
                if (basedOff?.SweepLine is SweepLine copyFrom)
                {
                    contour.SweepLine = new SweepLineForContour(null, false)
                    {
                        EndType = copyFrom.EndType,
                        Priority = copyFrom.Priority,
                    };
                    foreach (var profile in copyFrom.Profiles)
                    {
                        var copy = profile.Clone();
                        copy.Tag = (profile.Tag as ContourProfileByNumbers).Clone();
                        contour.SweepLine.Profiles.Add(copy);
                    }
                }

                // Lets sweep line edits reach contourSet_PropertyChanged; DeleteContour removes
                // this subscription.
                contour.SweepLine.PropertyChangedRecursive += sweepLine_PropertyChangedRecursive;
                // Runs before the re-sort, so the new contour counts as the last one: with
                // contours at 10 and 20, adding one at 30 suggests 40.
                ContourDistanceFromA = getNextContourDistance();
            }
            Contours = new ObservableCollection<Contour>(Contours.OrderBy((c) => c.StartDistance).ToList());
        }

        /// <summary>
        /// Maps a recursive property path, by its last segment, onto a name the change handler
        /// accepts. Guidelines changes are reported as Distance so they also raise the set's
        /// changed event; other paths are ignored.
        /// </summary>
        public void sweepLine_PropertyChangedRecursive(object sender, string propertyNames)
        {
            if (propertyNames.EndsWith("." + nameof(SweepNode.Location)))
            {
                contourSet_PropertyChanged(null, new PropertyChangedEventArgs(nameof(SweepNode.Location)));
            }
            else if (propertyNames.EndsWith("." + nameof(SweepProfile.Distance)))
            {
                contourSet_PropertyChanged(null, new PropertyChangedEventArgs(nameof(SweepProfile.Distance)));
            }
            else if (propertyNames.EndsWith("." + nameof(SweepProfile.Guidelines)))
            {
                contourSet_PropertyChanged(null, new PropertyChangedEventArgs(nameof(SweepProfile.Distance)));
            }
        }

        /// <summary>
        /// Delete contour by index
        /// </summary>
        /// <param name="index"></param>
        public void DeleteContour(int index)
        {
            // An out-of-range index is logged as a trace and then rejected with an
            // ArgumentException.
            if (index < 0 || index >= Contours.Count)
            {
                Telemetry.TrackTrace($"Wrong index, Contour count = { Contours.Count}, index = {index}", SeverityLevel.Information, null);
                throw new ArgumentException("Failed to delete contour :" + Environment.NewLine + "Contour have wrong index.");
            }
            var old = Contours[index];

            // Clears the removed contour's paths and detaches the sweep line handler that
            // AddContourDistance attached.
            old.PathLeft = null;
            old.PathRight = null;

            if (old.SweepLine != null)
            {
                old.SweepLine.PropertyChangedRecursive -= sweepLine_PropertyChangedRecursive;
            }

            Contours.RemoveAt(index);
            // Assigns a new collection instance, so the Contours setter runs with a different
            // reference.
            Contours = new ObservableCollection<Contour>(Contours);
            ContourDistanceFromA = getNextContourDistance();
        }

        /// <summary>
        /// Update the distance for th next contour drawn
        /// </summary>
        private double getNextContourDistance()
        {
            // Extrapolates the spacing of the last two contours in list order: 10 then 25 gives
            // 40. A single contour at 30 gives 60. With no contours, or one at 0 or below, the
            // mode default of 50 or 2 is returned.
            double altDist = HorizontalStartingSteps ? 50 : 2; //meters or degrees

            if (Contours.Count > 1)
            {
                var last = Contours[Contours.Count - 1].StartDistance;

                var prev = Contours[Contours.Count - 2].StartDistance;

                altDist = last + (last - prev);
            }
            else if (Contours.Count == 1 && Contours[0].StartDistance > 0)
            {
                altDist = 2 * Contours[0].StartDistance;
            }

            return altDist;
        }

        public void UpdateContourPaths(RasterStore raster, List<ObservableCollection<Point>> stopLines)
        {
            // Passes a shallow copy of the stop line list, or null when none is given, and lets
            // ContourCalculations compute the paths for this set.
            ContourCalculations.CalculateContourPaths(raster, this, stopLines?.ToList());
        }

        /// <summary>
        /// Builds one polyline per drawn side, right before left. A side is drawn only if its path
        /// is non-null and the contour's Direction includes that side. Shapes are numbered from 1
        /// across the whole set. Each is labelled with the start distance in the current length
        /// unit to two decimals, the unit abbreviation and the direction.
        /// </summary>
        public List<IShape> GetContourShapes(bool isSelectedSet)
        {
            var IShapes = new List<IShape>();

            var shapeNum = 1;
            foreach (var contour in Contours)
            {
                // Only the selected contour of the selected set is drawn at thickness 3. Reading
                // SelectedContour here may first select the first contour.
                double th = (isSelectedSet && contour == SelectedContour) ? 3 : 1d;
                if (contour.PathRight != null)
                {
                    if ((contour.Direction == Handedness.Right || contour.Direction == Handedness.Both))
                    {
                        var id = contour.StartDistance.Meters2ChosenLengthUnits().ToString("F2") + Units.CurrentLengthUnitAbbreviation() + " " + contour.Direction.ToString();

                        IShapes.Add(new ShapePolyLine(contour.PathRight.Select(p => p.ToPoint()).ToArray(), _contourLineColour, th, DashStyles.Solid, PenLineCap.Flat, id, shapeNum));
                        shapeNum++;
                    }
                }
                if (contour.PathLeft != null)
                {
                    if ((contour.Direction == Handedness.Left || contour.Direction == Handedness.Both))
                    {
                        var id = contour.StartDistance.Meters2ChosenLengthUnits().ToString("F2") + Units.CurrentLengthUnitAbbreviation() + " " + contour.Direction.ToString();
                        IShapes.Add(new ShapePolyLine(contour.PathLeft.Select(p => p.ToPoint()).ToArray(),

                            _contourLineColour,
                            th,
                            DashStyles.Solid,
                            PenLineCap.Flat, id, shapeNum));
                        shapeNum++;
                    }
                }
            }

            return IShapes;
        }
    }
}
